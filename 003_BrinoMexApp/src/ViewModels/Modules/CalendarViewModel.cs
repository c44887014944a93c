/*
 * Builds a month, week or day calendar grid of law-office events and reacts to filter changes by
 * rebuilding it. Changes to mode, lawyer or event-kind toggles all funnel into ReloadAsync.
 * ReloadAsync computes the date range from Anchor, fetches events from the calendar service,
 * groups them by day and refills Days, DayHeaders and the grid shape. LoadAsync must run first: it
 * fills the mode and lawyer pick lists and performs the first load. Navigation commands move
 * Anchor and reload. Event and add commands hand off to other pages through AppNavigator.
 */
using System.Collections.ObjectModel;
using BrinoMex.App.Services;
using BrinoMex.Core.Calendar;
using BrinoMex.Core.Security;
using BrinoMex.Core.Staff;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BrinoMex.App.ViewModels.Modules;

public sealed partial class CalendarViewModel : ViewModelBase, IPageViewModel
{
    /// <summary>
    /// Supplies both the events and the set of event kinds this installation offers, which gates
    /// the Show*Available flags and the add buttons.
    /// </summary>
    private readonly ICalendarService _calendar;
    private readonly IStaffService _staff;
    private readonly IAuthorizationService _authz;
    private readonly AppNavigator _navigator;
    private readonly LocalizationService _localization;

    public CalendarViewModel(UiContext ui, ICalendarService calendar, IStaffService staff,
        IAuthorizationService authz, AppNavigator navigator, LocalizationService localization) : base(ui)
    {
        _calendar = calendar;
        _staff = staff;
        _authz = authz;
        _navigator = navigator;
        _localization = localization;

        // Created once and only cleared and refilled afterwards, so bindings keep the same
        // collection instances.
        Days = new ObservableCollection<CalendarDayViewModel>();
        DayHeaders = new ObservableCollection<string>();
        Modes = new ObservableCollection<CalendarModeOption>();
        Lawyers = new ObservableCollection<StaffPick>();
    }

    public string Title => T("Nav_Calendar");

    public ObservableCollection<CalendarDayViewModel> Days { get; }

    public ObservableCollection<string> DayHeaders { get; }

    public ObservableCollection<CalendarModeOption> Modes { get; }

    public ObservableCollection<StaffPick> Lawyers { get; }

    // ---------------------------------------------------- Filtres

    [ObservableProperty] private CalendarModeOption? _mode;

    /// <summary>
    /// Reference date for every range. It has no change hook, so code that moves it must reload
    /// explicitly.
    /// </summary>
    [ObservableProperty] private DateTime _anchor = DateTime.Today;

    [ObservableProperty] private string _periodTitle = "";

    [ObservableProperty] private StaffPick? _lawyer;

    [ObservableProperty] private bool _showSessions = true;

    [ObservableProperty] private bool _showPoa = true;

    [ObservableProperty] private bool _showTasks = true;

    [ObservableProperty] private bool _showContracts = true;

    /// <summary>
    /// Grid shape bound by the view: ReloadAsync sets 7×6 for month, 7×1 for week and 1×1 for day.
    /// </summary>
    [ObservableProperty] private int _columns = 7;

    [ObservableProperty] private int _rows = 6;

    public bool ShowSessionsAvailable
        => _calendar.AvailableKinds.Contains(CalendarEventKind.Session);

    public bool ShowPoaAvailable
        => _calendar.AvailableKinds.Contains(CalendarEventKind.PoaExpiry);

    public bool ShowTasksAvailable
        => _calendar.AvailableKinds.Contains(CalendarEventKind.TaskDue);

    /// <summary>
    /// Contracts are offered when InstallmentDue is available, and the single toggle then filters
    /// both instalment and end kinds.
    /// </summary>
    public bool ShowContractsAvailable
        => _calendar.AvailableKinds.Contains(CalendarEventKind.InstallmentDue);

    // ---------------------------------------------------- Vue

    [ObservableProperty] private bool _isDayMode;

    [ObservableProperty] private CalendarDayViewModel? _selectedDay;

    /// <summary>
    /// Drives the first day of the week, month and day names, and title formatting.
    /// </summary>
    private System.Globalization.CultureInfo Culture
        => System.Globalization.CultureInfo.GetCultureInfo(_localization.IsArabic ? "ar-KW" : "en-GB");

    // ------------------------------------------------------
    //   CHARGEMENT
    // ------------------------------------------------------

    private bool _initializing;

    /// <summary>
    /// Every filter change triggers a full reload, except while LoadAsync is setting the initial
    /// values.
    /// </summary>
    partial void OnModeChanged(CalendarModeOption? value) => Reload();
    partial void OnLawyerChanged(StaffPick? value) => Reload();
    partial void OnShowSessionsChanged(bool value) => Reload();
    partial void OnShowPoaChanged(bool value) => Reload();
    partial void OnShowTasksChanged(bool value) => Reload();
    partial void OnShowContractsChanged(bool value) => Reload();

    /// <summary>
    /// Starts the reload through RunAsync without awaiting it, because partial change hooks return
    /// void.
    /// </summary>
    private void Reload() { if (!_initializing) RunAsync(ReloadAsync); }

    public Task LoadAsync() => RunAsync(async () =>
    {
        // Guards against Mode and Lawyer assignments below each firing their own reload; a single
        // explicit reload follows once the guard is lifted.
        _initializing = true;
        Modes.Clear();
        Modes.Add(new CalendarModeOption(CalendarMode.Month, T("Calendar_Month")));
        Modes.Add(new CalendarModeOption(CalendarMode.Week, T("Calendar_Week")));
        Modes.Add(new CalendarModeOption(CalendarMode.Day, T("Calendar_Day")));

        Lawyers.Clear();
        // A null Id stands for all lawyers and is passed to the service as no lawyer filter.
        Lawyers.Add(new StaffPick(null, T("Sessions_AllLawyers")));
        foreach (var lawyer in await _staff.GetOptionsAsync())
            Lawyers.Add(new StaffPick(lawyer.Id, lawyer.Name));

        // Month is the default view and "all lawyers" the default filter.
        Mode = Modes[0];
        Lawyer = Lawyers[0];
        _initializing = false;
        await ReloadAsync();
    });

    private DayOfWeek FirstDay => Culture.DateTimeFormat.FirstDayOfWeek;

    /// <summary>
    /// Returns the days to fetch and display (from..to) and the days that count as the real period
    /// (rangeStart..rangeEnd); only month view differs, where padding days outside the month fall
    /// outside rangeStart..rangeEnd.
    /// </summary>
    private (DateTime from, DateTime to, DateTime rangeStart, DateTime rangeEnd) Range()
    {
        var mode = Mode?.Mode ?? CalendarMode.Month;
        switch (mode)
        {
            case CalendarMode.Day:
            {
                var d = Anchor.Date;
                return (d, d, d, d);
            }
            case CalendarMode.Week:
            {
                // Steps back to the week's first day: a Wednesday anchor (3) with Monday first (1)
                // gives (3-1+7)%7 = 2, landing on Monday; the +7 keeps the result non-negative
                // when the anchor day number is lower.
                var start = Anchor.Date.AddDays(-(((int)Anchor.DayOfWeek - (int)FirstDay + 7) % 7));
                return (start, start.AddDays(6), start, start.AddDays(6));
            }
            default:
            {
                var first = new DateTime(Anchor.Year, Anchor.Month, 1);
                var start = first.AddDays(-(((int)first.DayOfWeek - (int)FirstDay + 7) % 7));
                var last = first.AddMonths(1).AddDays(-1);
                // 42 days fill the fixed 6×7 grid. For a month starting on Thursday with Monday
                // first, the grid starts 3 days earlier and runs 41 days past that.
                return (start, start.AddDays(41), first, last);
            }
        }
    }

    private async Task ReloadAsync()
    {
        var mode = Mode?.Mode ?? CalendarMode.Month;
        var (from, to, rangeStart, rangeEnd) = Range();

        Columns = mode == CalendarMode.Day ? 1 : 7;
        Rows = mode == CalendarMode.Month ? 6 : 1;
        IsDayMode = mode == CalendarMode.Day;

        var culture = Culture;
        // Day mode keeps the Arabic comma after the weekday name in Arabic and uses a plain comma
        // otherwise.
        PeriodTitle = mode switch
        {
            CalendarMode.Month => Anchor.ToString("MMMM yyyy", culture),
            CalendarMode.Week => $"{from:dd/MM/yyyy} – {to:dd/MM/yyyy}",
            _ => Anchor.ToString("dddd، dd/MM/yyyy".Replace("،", _localization.IsArabic ? "،" : ","), culture)
        };

        DayHeaders.Clear();
        // Headers rotate from the culture's first day so they line up with Range's columns; day
        // view shows none.
        if (mode != CalendarMode.Day)
            for (var i = 0; i < 7; i++)
                DayHeaders.Add(culture.DateTimeFormat.GetAbbreviatedDayName(
                    (DayOfWeek)(((int)FirstDay + i) % 7)));

        var kinds = new HashSet<CalendarEventKind>();
        if (ShowSessions) kinds.Add(CalendarEventKind.Session);
        if (ShowPoa) kinds.Add(CalendarEventKind.PoaExpiry);
        if (ShowTasks) kinds.Add(CalendarEventKind.TaskDue);
        // One toggle covers both instalment and contract end events.
        if (ShowContracts)
        {
            kinds.Add(CalendarEventKind.InstallmentDue);
            kinds.Add(CalendarEventKind.ContractEnd);
        }

        var events = await _calendar.GetEventsAsync(from, to, Lawyer?.Id, kinds);
        // Grouping by the date part puts events at different times on the same day into one cell.
        var byDate = events.GroupBy(e => e.Date.Date).ToDictionary(g => g.Key, g => g.ToList());

        Days.Clear();
        for (var date = from; date <= to; date = date.AddDays(1))
        {
            // Days without events get an empty list rather than null.
            var items = (byDate.GetValueOrDefault(date) ?? new List<CalendarEvent>())
                .Select(e => new CalendarEventViewModel(e,
                    T("CalendarKind_" + e.Kind),
                    e.SessionStatus is { } status ? T("SessionStatus_" + status) : ""))
                .ToList();

            // MoreText counts events beyond the three a cell shows: 5 events give 2, and fewer
            // than 4 clamp to 0.
            Days.Add(new CalendarDayViewModel(date, date >= rangeStart && date <= rangeEnd, items)
            {
                MoreText = Text.Format("Calendar_More", Math.Max(0, items.Count - 3))
            });
        }

        // Day view always selects its single day; other views keep the previous selection only if
        // that date is still on the grid, else clear it.
        SelectedDay = mode == CalendarMode.Day
            ? Days.FirstOrDefault()
            : Days.FirstOrDefault(x => x.Date == SelectedDay?.Date);
    }

    // ------------------------------------------------------
    //   NAVIGATION
    // ------------------------------------------------------

    [RelayCommand]
    private Task PreviousAsync() => MoveAsync(-1);

    [RelayCommand]
    private Task NextAsync() => MoveAsync(1);

    private Task MoveAsync(int dir)
    {
        // Month steps use AddMonths, which clamps the day, so Jan 31 moves to the last day of
        // February.
        Anchor = (Mode?.Mode ?? CalendarMode.Month) switch
        {
            CalendarMode.Month => Anchor.AddMonths(dir),
            CalendarMode.Week => Anchor.AddDays(7 * dir),
            _ => Anchor.AddDays(dir)
        };
        return RunAsync(ReloadAsync);
    }

    [RelayCommand]
    private Task TodayAsync()
    {
        Anchor = DateTime.Today;
        return RunAsync(ReloadAsync);
    }

    [RelayCommand]
    private void SelectDay(CalendarDayViewModel? day) => SelectedDay = day;

    [RelayCommand]
    private Task OpenDayAsync(CalendarDayViewModel day)
    {
        // Anchor is set before Mode because the Mode change triggers the reload that reads Anchor.
        Anchor = day.Date;
        Mode = Modes.First(m => m.Mode == CalendarMode.Day);
        return Task.CompletedTask;
    }

    [RelayCommand]
    private Task OpenEventAsync(CalendarEventViewModel item)
        => item.Event.Kind switch
        {
            CalendarEventKind.Session
                => _navigator.OpenAsync<SessionsPageViewModel>("sessions", p => p.OpenSessionAsync(item.Event.RecordId)),
            CalendarEventKind.TaskDue
                => _navigator.OpenAsync<TasksPageViewModel>("tasks", p => p.OpenTaskAsync(item.Event.RecordId)),
            CalendarEventKind.InstallmentDue or CalendarEventKind.ContractEnd
                => _navigator.OpenAsync<ContractsPageViewModel>("contracts", p => p.ShowDetailAsync(item.Event.RecordId)),
            CalendarEventKind.PoaExpiry when item.Event.ClientId is { } clientId
                => _navigator.OpenAsync<ClientsPageViewModel>("clients", p => p.ShowDetailAsync(clientId)),
            _ => Task.CompletedTask
        };

    /// <summary>
    /// The new item's date falls back from the clicked day to the selected day to Anchor.
    /// </summary>
    [RelayCommand]
    private Task AddTaskAsync(CalendarDayViewModel? day)
        => _navigator.OpenAsync<TasksPageViewModel>("tasks", p =>
            p.OpenNewAsync((day ?? SelectedDay)?.Date ?? Anchor));

    [RelayCommand]
    private Task AddSessionAsync(CalendarDayViewModel? day)
        => _navigator.OpenAsync<SessionsPageViewModel>("sessions", p =>
            p.OpenNewAsync((day ?? SelectedDay)?.Date ?? Anchor));

    /// <summary>
    /// The button needs both the event kind being offered and create permission on tasks.
    /// </summary>
    public bool CanAddTask => ShowTasksAvailable && _authz.Can("tasks", "create");

    public bool CanAddSession => ShowSessionsAvailable && _authz.Can("sessions", "create");
}
