/*
 * Contract for page view models: a display title and an asynchronous load step.
 */
namespace BrinoMex.App.ViewModels;

public interface IPageViewModel
{
    string Title { get; }

    Task LoadAsync();
}
