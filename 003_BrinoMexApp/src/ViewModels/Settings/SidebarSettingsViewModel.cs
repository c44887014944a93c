/*
 * Lists every module as a switchable row, saves each sidebar switch through IModuleService as soon
 * as it flips, and reorders modules by asking the service to shift one step before rebuilding the
 * list. Rows reach ToggleAsync through their Changed hook, so this view model never watches row
 * properties itself.
 */
using System.Collections.ObjectModel;
using BrinoMex.Core.Modules;
using BrinoMex.App.Services;
using CommunityToolkit.Mvvm.Input;

namespace BrinoMex.App.ViewModels.Settings;

/// <summary>
/// Which modules appear in the home sidebar, and in what order.
/// </summary>
public sealed partial class SidebarSettingsViewModel : ViewModelBase, IPageViewModel
{
    private readonly IModuleService modules;
    private readonly LocalizationService localization;

    public SidebarSettingsViewModel(UiContext ui, IModuleService modules, LocalizationService localization) : base(ui)
    {
        this.modules = modules;
        this.localization = localization;
        Items = new ObservableCollection<ModuleRowViewModel>();
    }

    public string Title => T("Settings_Sidebar");

    public ObservableCollection<ModuleRowViewModel> Items { get; }

    public Task LoadAsync()
    {
        // Reading the statuses is synchronous, so the list is rebuilt in place and a finished task
        // is returned.
        Items.Clear();
        foreach (var status in modules.GetStatuses())
            Items.Add(new ModuleRowViewModel(status, localization.IsArabic)
            {
                Changed = ToggleAsync,
            });
        return Task.CompletedTask;
    }

    private Task ToggleAsync(ModuleRowViewModel row, string property) => RunAsync(async () =>
    {
        var result = await modules.SetSidebarVisibleAsync(row.Key, row.ShowInSidebar);
        // ShowInSidebar already holds the new value here, so its negation is the value before the
        // click; a switch turned on that fails to save goes back off.
        if (!Check(result))
            row.Revert(property, !row.ShowInSidebar);  // put the switch back the way it was
    });

    // ---------------------------------------------------------- order

    [RelayCommand]
    private Task MoveUpAsync(ModuleRowViewModel row) => MoveAsync(row, -1);

    [RelayCommand]
    private Task MoveDownAsync(ModuleRowViewModel row) => MoveAsync(row, 1);

    /// <summary>
    /// A delta of -1 moves the module one place up and +1 one place down. Only a move the service
    /// accepts reloads the list, so rows always follow the stored order.
    /// </summary>
    private Task MoveAsync(ModuleRowViewModel row, int delta) => RunAsync(async () =>
    {
        var result = await modules.MoveAsync(row.Key, delta);
        if (Check(result))
            await LoadAsync();
    });
}
