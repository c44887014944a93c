/*
 * Current holds the settings, and Changed lets views refresh after an update.
 */
namespace BrinoMex.Core.Configuration;

public interface IAppearanceService
{
    AppearanceSettings Current { get; }
    Task LoadAsync();
    Task SaveAsync(AppearanceSettings settings);
    event EventHandler Changed;
}
