using CommunityToolkit.Mvvm.ComponentModel;

namespace BrinoMex.App.ViewModels.Modules;

/// <summary>
/// Base for a module's ViewModel: it owns the "current page" slot, which the
/// module's own page sets across list, detail, and form states.
/// </summary>
public abstract partial class ModuleHostViewModel : ViewModelBase, IPageViewModel
{
    /// <inheritdoc />
    public abstract string Title { get; }

    /// <summary>Gets or sets the current page being viewed or interacted with.</summary>
    [ObservableProperty] private object? _current;

    /// <summary>Loads the module's list state.</summary>
    public abstract Task LoadAsync();

    /// <summary>Creates the ViewModel.</summary>
    protected ModuleHostViewModel(UiContext ui) : base(ui) { }

    /// <summary>Swaps in the given page and loads it.</summary>
    public async Task ShowAsync(ISubPage page) { Current = page; await RunAsync(page.LoadAsync); }
}
