/*
 * Runs the main window shell. It builds the navigation list that permissions allow, creates and
 * loads the page for a chosen key, and keeps the user name, role, settings access, licence banner
 * and search availability in step with module, session, language and licence changes. Every page
 * change goes through NavigateAsync, which checks each key with IsAllowed. The AppNavigator
 * attached in InitializeAsync calls back into NavigateForAsync so other code can open records.
 * Service events are moved onto the WPF dispatcher before they touch bound state, and the
 * _rebuilding and _navigating flags stop selection changes made by code from starting navigation
 * again. InitializeAsync must run after construction, and Dispose undoes its timer, navigator and
 * event hookups.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Runtime;
using BrinoMex.App.Services;
using BrinoMex.App.ViewModels.Settings;
using BrinoMex.App.Views.Dialogs;
using BrinoMex.Core.Modules;
using BrinoMex.Core.Notifications;
using BrinoMex.Core.Search;
using BrinoMex.Core.Security;
using BrinoMex.Infrastructure.Licensing;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace BrinoMex.App.ViewModels;

public sealed partial class MainViewModel : ViewModelBase, IDisposable
{
    private readonly IModuleService _modules;
    private readonly IAuthorizationService _authz;
    private readonly IUserSession _session;
    private readonly INotificationService _notifications;
    private readonly LocalizationService _localization;
    private readonly PageFactory _pages;
    private readonly IServiceProvider _services;

    public BrandingViewModel Branding { get; }
    public LanguageSwitcher Language { get; }
    public ObservableCollection<NavItemViewModel> NavItems { get; } = [];

    [ObservableProperty]
    private bool _isSearchOpen;

    [ObservableProperty]
    private string _searchText = "";

    [ObservableProperty]
    private bool _canSearch;

    [ObservableProperty]
    private string? _searchHint;
    /// <summary>
    /// Each keystroke replaces this source and cancels the previous one, so results from an older,
    /// slower query are thrown away.
    /// </summary>
    private CancellationTokenSource? _searchCts;

    public ObservableCollection<SearchResultRow> SearchResults { get; } = [];
    [ObservableProperty]
    private IPageViewModel? _currentPage;

    [ObservableProperty]
    private string _currentKey = "";

    [ObservableProperty]
    private bool _canOpenSettings;

    [ObservableProperty]
    private bool _isSettingsSelected;

    [ObservableProperty]
    private string _userName = "";

    [ObservableProperty]
    private string _roleName = "";

    [ObservableProperty]
    private int _unreadCount;

    [ObservableProperty]
    private bool _isNotificationsOpen;

    public ObservableCollection<NotificationItemViewModel> Notifications { get; } = [];

    [ObservableProperty]
    private bool _isUserMenuOpen;

    [ObservableProperty]
    private bool _hasNoPages;
    private readonly LicenseService _license;

    [ObservableProperty]
    private bool _showLicenseBanner;

    [ObservableProperty]
    private bool _isReadOnly;

    [ObservableProperty]
    private string _licenseBannerText = "";
    /// <summary>
    /// Created in InitializeAsync; DispatcherTimer ticks on the UI thread, so the tick handler can
    /// update bound properties directly.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? _reminderTimer;

    /// <summary>
    /// Raised only by Logout; whoever listens ends the session, because this class does not.
    /// </summary>
    public event EventHandler? LogoutRequested;

    public MainViewModel(
        UiContext ui,
        IModuleService modules,
        IAuthorizationService authz,
        IUserSession session,
        INotificationService notifications,
        LocalizationService localization,
        PageFactory pages,
        IServiceProvider services,
        BrandingViewModel branding,
        LanguageSwitcher language,
        LicenseService license)
        : base(ui)
    {
        _license = license;
        // The banner is computed before the other fields are assigned; UpdateLicenseBanner reads
        // only _license and Text, so this order works.
        _license.Changed += OnLicenseChanged;
        UpdateLicenseBanner();
        _modules = modules;
        _authz = authz;
        _session = session;
        _notifications = notifications;
        _localization = localization;
        _pages = pages;
        _services = services;
        Branding = branding;
        Language = language;

        // One handler serves three sources and tells a language change apart by the sender's type.
        _modules.Changed += OnNavigationChanged;
        _session.Changed += OnNavigationChanged;
        _localization.LanguageChanged += OnNavigationChanged;
        _notifications.Changed += OnNotificationsChanged;
    }

    public async Task InitializeAsync()
    {
        // Until this runs, _navigator is null, and opening a search hit or a notification does
        // nothing.
        _navigator = _services.GetRequiredService<AppNavigator>();
        _navigator.Attach(NavigateForAsync);
        RebuildNavigation();
        // Falls back to settings when no module is visible; with neither, nothing loads and
        // HasNoPages stays true.
        var firstModule = NavItems.FirstOrDefault()?.Key ?? (CanOpenSettings ? "settings" : null);
        if (firstModule != null)
            await NavigateAsync(firstModule);
        // Generators run once here and then hourly from the timer, with the unread badge refreshed
        // after each run.
        await _notifications.RunGeneratorsAsync();
        await RefreshUnreadAsync();
        _reminderTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromHours(1) };
        _reminderTimer.Tick += async (_, _) =>
        {
            await _notifications.RunGeneratorsAsync();
            await RefreshUnreadAsync();
        };
        _reminderTimer.Start();
    }

    private void OnNavigationChanged(object? sender, EventArgs e)
        => System.Windows.Application.Current.Dispatcher.InvokeAsync(async () =>
        {
            // Changes that arrive while nobody is signed in, such as after logout, are ignored.
            if (_session.Current == null) return;
            RebuildNavigation();
            // A page that is no longer permitted is replaced by the first allowed one, or cleared;
            // a permitted page reloads only on a language change, so it picks up its new texts.
            if (!IsAllowed(CurrentKey))
            {
                var firstModule = NavItems.FirstOrDefault()?.Key ?? (CanOpenSettings ? "settings" : null);
                if (firstModule != null)
                    await NavigateAsync(firstModule);
                else
                    CurrentPage = null;
            }
            else if (sender is LocalizationService && CurrentPage != null)
            {
                await CurrentPage.LoadAsync();
            }
        });

    private void OnLicenseChanged(object? sender, EventArgs e)
        => System.Windows.Application.Current.Dispatcher.InvokeAsync(UpdateLicenseBanner);

    private void UpdateLicenseBanner()
    {
        var state = _license.Current;
        ShowLicenseBanner = LicenseText.NeedsBanner(state);
        // Read-only mode follows state.CanWrite whether or not the banner is shown.
        IsReadOnly = !state.CanWrite;
        LicenseBannerText = LicenseText.Summary(Text, state);
    }

    [RelayCommand]
    private Task OpenLicenseAsync()
    {
        IsUserMenuOpen = false;
        return NavigateAsync("license");
    }

    /// <summary>
    /// A change only recomputes the badge count; an open notification list is not reloaded.
    /// </summary>
    private void OnNotificationsChanged(object? sender, EventArgs e)
        => System.Windows.Application.Current.Dispatcher.InvokeAsync(RefreshUnreadAsync);

    private void RebuildNavigation()
    {
        var current = _session.Current;
        UserName = current?.User.FullName ?? "";
        RoleName = current?.Role.DisplayName(_localization.IsArabic) ?? "";
        // Either permission is enough to open settings.
        CanOpenSettings = _authz.Has("settings.manage") || _authz.Has("users.manage");

        // While this flag is set, OnNavSelected ignores selection changes, including
        // IsSettingsSelected being set to true below.
        _rebuilding = true;
        NavItems.Clear();
        foreach (var module in _modules.GetNavigation(_authz))
        {
            NavItems.Add(new NavItemViewModel(module.Key, module.DisplayName(_localization.IsArabic), module.Icon, OnNavSelected)
            {
                IsSelected = module.Key == CurrentKey
            });
        }
        IsSettingsSelected = CurrentKey == "settings";
        _rebuilding = false;
        // True only when no module is visible and settings are not available either.
        HasNoPages = NavItems.Count == 0 && !CanOpenSettings;
        // Recomputed because the banner text comes from Text, which follows the current language.
        UpdateLicenseBanner();
        // Search is offered only to a signed-in user when at least one kind is searchable.
        CanSearch = _session.Current != null
                    && _services.GetRequiredService<IGlobalSearchService>().AvailableKinds.Count > 0;
    }

    private bool IsAllowed(string key)
    {
        // "settings" and "license" are keys outside the module list; the licence page needs only a
        // session, and every other key needs an available module plus "view" permission.
        if (key == "settings")
            return CanOpenSettings;
        if (key == "license")
            return _session.Current != null;
        return _modules.IsAvailable(key) && _authz.Can(key, "view");
    }

    private bool _rebuilding;
    private bool _navigating;
    /// <summary>
    /// ReopenAsync uses this to ignore re-clicks within 400 ms of the last navigation.
    /// </summary>
    private DateTime _lastNavigation;
    private AppNavigator? _navigator;

    /// <summary>
    /// Any kind not listed, payments included, maps to "payments".
    /// </summary>
    private static string ModuleOf(SearchHitKind kind) => kind switch
    {
        SearchHitKind.Client => "clients",
        SearchHitKind.Case => "cases",
        SearchHitKind.Session => "sessions",
        SearchHitKind.Document => "documents",
        SearchHitKind.Contract => "contracts",
        SearchHitKind.Invoice => "invoices",
        _ => "payments"
    };

    /// <summary>
    /// Case and Document share one glyph, and unlisted kinds take the last one.
    /// </summary>
    private static string IconOf(SearchHitKind kind) => kind switch
    {
        SearchHitKind.Client => "\uE716",
        SearchHitKind.Case => "\uE8A5",
        SearchHitKind.Session => "\uE823",
        SearchHitKind.Document => "\uE8A5",
        SearchHitKind.Contract => "\uE8F1",
        SearchHitKind.Invoice => "\uE7BF",
        _ => "\uE8C7"
    };

    [RelayCommand]
    private Task OpenSearchResultAsync(SearchResultRow row)
    {
        IsSearchOpen = false;
        // Clearing the text calls OnSearchTextChanged with an empty query, which cancels any
        // pending search and clears the results.
        SearchText = "";
        return _navigator == null ? Task.CompletedTask : RunAsync(() => _navigator.OpenRecordAsync(ModuleOf(row.Hit.Kind), row.Hit.Id));
    }

    partial void OnSearchTextChanged(string value)
    {
        _searchCts?.Cancel();
        var cts = _searchCts = new CancellationTokenSource();
        var query = value?.Trim() ?? "";
        // Trimmed queries shorter than two characters, for example " b ", close the dropdown
        // without searching.
        if (query.Length < 2)
        {
            SearchResults.Clear();
            SearchHint = null;
            IsSearchOpen = false;
            return;
        }

        _ = RunAsync(async () =>
        {
            // A 300 ms debounce: typing "abc" quickly cancels the delay for "ab", so only "abc" is
            // searched.
            try { await Task.Delay(300, cts.Token); }
            catch (TaskCanceledException) { return; }
            var hits = await _services.GetRequiredService<IGlobalSearchService>()
                .SearchAsync(query, 8);
            // The search call gets no token, so its result is dropped here if newer text arrived
            // while it ran.
            if (cts.IsCancellationRequested) return;
            SearchResults.Clear();
            foreach (var hit in hits)
                SearchResults.Add(new SearchResultRow(hit, T("SearchKind_" + hit.Kind), IconOf(hit.Kind)));
            SearchHint = hits.Count == 0 ? T("Search_NoResults") : null;
            // The popup also opens with zero hits, so the no-results hint is visible.
            IsSearchOpen = true;
        });
    }

    private async Task<IPageViewModel?> NavigateForAsync(string key)
    {
        if (!IsAllowed(key)) return null;
        // With CurrentKey cleared, the same-page check in NavigateAsync cannot match, so a new
        // page is created and handed to the navigator.
        CurrentKey = ""; // force reload
        await NavigateAsync(key);
        return CurrentPage;
    }

    [RelayCommand]
    private async Task NavigateAsync(string key)
    {
        if (!IsAllowed(key))
            return;
        // Clicking the page already shown keeps its state; ReopenAsync handles reloading it.
        if (key == CurrentKey && CurrentPage != null)
            return; // same page — preserve state

        // The factory can return null, and then selection and the current page stay unchanged.
        var page = _pages.Create(key);
        if (page == null)
            return;

        // This flag keeps the IsSelected and IsSettingsSelected updates below from calling
        // NavigateAsync again through OnNavSelected.
        _navigating = true;
        _lastNavigation = DateTime.UtcNow;
        CurrentKey = key;
        foreach (var item in NavItems)
            item.IsSelected = item.Key == key;
        IsSettingsSelected = key == "settings";
        _navigating = false;

        // The page is shown first and then loaded.
        CurrentPage = page;
        await RunAsync(page.LoadAsync);
    }

    /// <summary>Re-clicking the active tab reloads the current page.</summary>
    [RelayCommand]
    private Task ReopenAsync(string key)
    {
        // Ignores clicks on other tabs, clicks with no page, and clicks within 400 ms of a
        // navigation; after navigating at t, a click at t+200 ms is ignored and one at t+500 ms
        // reloads.
        if (key != CurrentKey || CurrentPage == null
            || DateTime.UtcNow - _lastNavigation < TimeSpan.FromMilliseconds(400))
            return Task.CompletedTask;
        _lastNavigation = DateTime.UtcNow;
        return RunAsync(CurrentPage.LoadAsync);
    }

    [RelayCommand]
    private Task OpenNotificationsAsync() => RunAsync(async () =>
    {
        // The list is rebuilt from the latest 50 notifications each time it opens.
        Notifications.Clear();
        foreach (var n in await _notifications.GetForCurrentUserAsync(50))
            Notifications.Add(new NotificationItemViewModel(n));
        IsNotificationsOpen = true;
    });

    [RelayCommand]
    private Task OpenNotificationAsync(NotificationItemViewModel item)
    {
        // A notification without a target does nothing and leaves the popup open.
        if (!item.HasTarget || _navigator == null) return Task.CompletedTask;
        IsNotificationsOpen = false;
        return RunAsync(() => _navigator.OpenRecordAsync(item.TargetModule, item.TargetId));
    }

    [RelayCommand]
    private Task MarkAllReadAsync() => RunAsync(async () =>
    {
        await _notifications.MarkAllReadAsync();
        IsNotificationsOpen = false;
    });

    private async Task RefreshUnreadAsync()
        => UnreadCount = await _notifications.UnreadCountAsync();

    [RelayCommand]
    private Task ToggleLanguageAsync() => RunAsync(Language.ToggleAsync);

    [RelayCommand]
    private void OpenUserMenu() => IsUserMenuOpen = true;

    [RelayCommand]
    private void ChangePassword()
    {
        IsUserMenuOpen = false;
        // A view model is resolved from the container each time the dialog opens.
        var vm = _services.GetRequiredService<ChangePasswordViewModel>();
        var window = new ChangePasswordWindow { DataContext = vm, Owner = System.Windows.Application.Current.MainWindow };
        // ShowDialog blocks until the window closes, and Completed is what closes it.
        vm.Completed += (_, _) => window.Close();
        window.ShowDialog();
    }

    [RelayCommand]
    private void OpenAbout()
    {
        IsUserMenuOpen = false;
        new BrinoMex.App.Views.AboutWindow { Owner = System.Windows.Application.Current.MainWindow }.ShowDialog();
    }

    [RelayCommand]
    private void OpenLicenses()
    {
        IsUserMenuOpen = false;
        // The notices file is looked for in a Licenses folder next to the app and opened with the
        // shell's default handler.
        var path = Path.Combine(AppContext.BaseDirectory, "Licenses", "THIRD-PARTY-NOTICES.txt");
        if (File.Exists(path))
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        else
            Dialogs.Error(T("Header_Licenses"), T("Err_FileNotFound"));
    }

    [RelayCommand]
    private void Logout()
    {
        IsUserMenuOpen = false;
        LogoutRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Only selecting settings navigates; deselecting does nothing.
    /// </summary>
    partial void OnIsSettingsSelectedChanged(bool value)
    {
        if (value) OnNavSelected("settings");
    }

    private void OnNavSelected(string key)
    {
        // Navigation is started without waiting, and selections made during a rebuild or a
        // navigation are ignored.
        if (!_rebuilding && !_navigating) _ = NavigateAsync(key);
    }

    public void Dispose()
    {
        // The navigator is detached first, so later record requests no longer reach this instance.
        _navigator?.Attach(null);
        _reminderTimer?.Stop();
        _modules.Changed -= OnNavigationChanged;
        _session.Changed -= OnNavigationChanged;
        _localization.LanguageChanged -= OnNavigationChanged;
        _notifications.Changed -= OnNotificationsChanged;
        _license.Changed -= OnLicenseChanged;
    }
}
