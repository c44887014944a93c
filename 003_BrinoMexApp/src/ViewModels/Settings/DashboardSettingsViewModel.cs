/*
 * Lists every dashboard card with the name of the module it reads from. Each card switch is saved
 * through IDashboardService as soon as it flips, and cards are reordered by moving one step in the
 * service and reloading. Rows reach ToggleAsync through their Changed hook, and loading, saving
 * and moving all run inside RunAsync.
 */
using System.Collections.ObjectModel;
using BrinoMex.Core.Dashboard;
using BrinoMex.Core.Modules;
using BrinoMex.App.Services;
using CommunityToolkit.Mvvm.Input;

namespace BrinoMex.App.ViewModels.Settings;

/// <summary>
/// Which cards the dashboard shows and in what order. A card whose module is switched off still
/// appears here because its own switch is a separate decision; the list says so.
/// </summary>
public sealed partial class DashboardSettingsViewModel : ViewModelBase, IPageViewModel
{
    private readonly IDashboardService dashboard;
    private readonly LocalizationService localization;

    public DashboardSettingsViewModel(UiContext ui, IDashboardService dashboard, LocalizationService localization)
        : base(ui)
    {
        this.dashboard = dashboard;
        this.localization = localization;
        Cards = new ObservableCollection<CardRowViewModel>();
    }

    public string Title => T("Settings_Dashboard");

    public ObservableCollection<CardRowViewModel> Cards { get; }

    public Task LoadAsync() => RunAsync(async () =>
    {
        Cards.Clear();
        // When ModuleCatalog cannot find a card's module key, the card gets an empty module name
        // and the load still succeeds.
        foreach (var status in await dashboard.GetStatusesAsync())
            Cards.Add(new CardRowViewModel(status, localization.IsArabic,
                ModuleCatalog.Find(status.Provider.ModuleKey)?.DisplayName(localization.IsArabic) ?? "")
            {
                Changed = ToggleAsync,
            });
    });

    private Task ToggleAsync(CardRowViewModel row) => RunAsync(async () =>
    {
        var result = await dashboard.SetEnabledAsync(row.Key, row.IsEnabled);
        // IsEnabled already holds the new value, so its negation is the previous one. Revert
        // restores it without starting another save.
        if (!Check(result))
            row.Revert(!row.IsEnabled);
    });

    [RelayCommand]
    private Task MoveUpAsync(CardRowViewModel row) => MoveAsync(row, -1);

    [RelayCommand]
    private Task MoveDownAsync(CardRowViewModel row) => MoveAsync(row, 1);

    private Task MoveAsync(CardRowViewModel row, int delta) => RunAsync(async () =>
    {
        // A delta of -1 moves a card up and +1 moves it down. Only a move the service accepts
        // reloads the list, which rebuilds every row in the stored order.
        var result = await dashboard.MoveAsync(row.Key, delta);
        if (Check(result))
            await LoadAsync();
    });
}
