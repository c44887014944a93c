/*
 * Builds the home page: a greeting, today's date in Arabic or English form, and one card for each
 * provider the dashboard service returns as visible under the current authorization. Loading
 * clears and rebuilds the card list, then starts every card's computation at once and awaits them
 * all. Each card catches its own exception, logs it and marks itself, so a failing card never
 * faults Task.WhenAll or stops the other cards. Refresh reruns the whole load.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using BrinoMex.App.Services;
using BrinoMex.Core.Abstractions;
using BrinoMex.Core.Dashboard;
using BrinoMex.Core.Security;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BrinoMex.App.ViewModels;

/// <summary>
/// One dashboard card: a provider's computed value, refreshed asynchronously without
/// blocking the rest of the dashboard. A failing card is isolated — it shows a dash
/// and an error flag rather than breaking the page.
/// </summary>
public sealed partial class DashboardCardViewModel : ObservableObject
{
    private readonly IDashboardCardProvider provider;

    public DashboardCardViewModel(IDashboardCardProvider provider, bool arabic)
    {
        this.provider = provider;
        // The title is chosen once, at construction, so a language change shows only after a
        // reload builds new cards.
        Title = arabic ? provider.TitleAr : provider.TitleEn;
        Icon = provider.Icon;
        // Placeholder shown until ComputeAsync assigns the provider's result.
        Value = "…";
    }

    public string Title { get; }

    public string Icon { get; }

    [ObservableProperty]
    private string _value;

    [ObservableProperty]
    private string _detail;

    [ObservableProperty]
    private bool _hasError;

    public async Task ComputeAsync(IAppLogger logger)
    {
        try
        {
            var result = await provider.ComputeAsync();
            Value = result.Value;
            Detail = result.Detail;
        }
        catch (Exception ex)
        {
            logger.Error($"Dashboard card {provider.Key} failed", ex);
            // Detail is not set here, so a card that fails on its first computation keeps a null
            // detail. HasError is never cleared, but every load creates fresh cards that start
            // with it false.
            Value = "—";
            HasError = true;
        }
    }
}

/// <summary>
/// The dashboard: a greeting and a grid of provider-driven KPI cards the
/// signed-in user is allowed to see.
/// </summary>
public sealed partial class DashboardViewModel : ViewModelBase, IPageViewModel
{
    private readonly IDashboardService dashboard;
    private readonly IAuthorizationService authz;
    private readonly IUserSession session;
    private readonly LocalizationService localization;

    [ObservableProperty]
    private string _greeting;

    [ObservableProperty]
    private string _today;

    [ObservableProperty]
    private bool _hasCards;

    [ObservableProperty]
    private bool _canCustomize;

    public DashboardViewModel(
        UiContext ui,
        IDashboardService dashboard,
        IAuthorizationService authz,
        IUserSession session,
        LocalizationService localization)
        : base(ui)
    {
        this.dashboard = dashboard;
        this.authz = authz;
        this.session = session;
        this.localization = localization;
        Cards = [];
        _greeting = string.Empty;
        _today = string.Empty;
    }

    public string Title => T("Nav_Dashboard");

    public ObservableCollection<DashboardCardViewModel> Cards { get; }

    public Task LoadAsync() => RunAsync(async () =>
    {
        // With no current session the greeting is formatted with an empty name rather than
        // failing.
        Greeting = Text.Format("Dashboard_Greeting", session.Current?.User.FullName ?? string.Empty);
        Today = localization.IsArabic
            ? DateTime.Today.ToString("dddd، dd MMMM yyyy", CultureInfo.GetCultureInfo("ar-KW"))
            : DateTime.Today.ToString("dddd, dd MMMM yyyy", CultureInfo.GetCultureInfo("en-GB"));
        CanCustomize = authz.Has("settings.manage");

        // Clearing first keeps a refresh from stacking a second set of cards on the first.
        Cards.Clear();
        foreach (var provider in await dashboard.GetVisibleCardsAsync(authz))
        {
            Cards.Add(new DashboardCardViewModel(provider, localization.IsArabic));
        }

        // Set before any card computes, so the grid's visibility is decided while values still
        // show the placeholder.
        HasCards = Cards.Count > 0;

        // Each card loads independently; one slow/failing query doesn't hold back the rest.
        await Task.WhenAll(Cards.Select(c => c.ComputeAsync(Ui.Logger)));
    });

    /// <summary>
    /// Refresh is a full reload, so card visibility and permissions are queried again and not only
    /// the values.
    /// </summary>
    [RelayCommand]
    private Task RefreshAsync() => LoadAsync();
}
