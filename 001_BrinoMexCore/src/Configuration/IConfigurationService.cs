/*
 * Startup initialization plus a reset to defaults that returns a text result.
 */
namespace BrinoMex.Core.Configuration;

public interface IConfigurationService
{
    Task InitializeAsync();
    Task<string> RestoreDefaultsAsync();
}
