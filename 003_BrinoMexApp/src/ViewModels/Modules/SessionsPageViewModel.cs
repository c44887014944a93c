/*
 * Drives the court-hearings agenda page. LoadAsync fills the period, lawyer, court and status
 * pickers, each headed by an "all" entry, then lists matching sessions through ReloadAsync, which
 * queries the session service and rebuilds Rows and Count. Changing a filter reloads at once
 * through the generated property-changed hooks, except while LoadAsync sets defaults (guarded by
 * _initializing) or when the custom period is chosen, where Apply triggers the reload. Opening a
 * new or row editor clears the outcome sheet, and recording an outcome clears the session editor;
 * each sheet's Saved event closes it and reloads. The printed roll is queried separately by
 * RollDate and grouped by court.
 */
using System.Collections.ObjectModel;
using BrinoMex.App.Services;
using BrinoMex.App.ViewModels.Settings;
using BrinoMex.Core.Configuration;
using BrinoMex.Core.Export;
using BrinoMex.Core.Modules;
using BrinoMex.Core.Security;
using BrinoMex.Core.Sessions;
using BrinoMex.Core.Staff;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace BrinoMex.App.ViewModels.Modules;

/// <summary>
/// The hearing agenda: a lawyer's sessions across every matter, with filters and a
/// printable daily cause roll.
/// </summary>
public sealed partial class SessionsPageViewModel : ViewModelBase, IPageViewModel
{
    /// <summary>
    /// Resolves the editor view models each time a sheet opens; the Saved and Cancelled handlers
    /// are attached to whatever instance comes back.
    /// </summary>
    private readonly IServiceProvider _services;
    private readonly ISessionService _sessions;
    private readonly BrinoMex.Core.Clients.IClientService _clients;
    private readonly ILookupService _lookups;
    private readonly IStaffService _staff;
    private readonly IAuthorizationService _authz;
    private readonly IModuleService _modules;
    private readonly IPrintService _print;
    private readonly ExportHelper _export;
    private readonly AppNavigator _navigator;
    private readonly LocalizationService _localization;

    /// <summary>
    /// True while LoadAsync assigns the default filters, so the Period, Lawyer, Court and Status
    /// hooks skip their reloads; LoadAsync then reloads once itself after clearing it.
    /// </summary>
    private bool _initializing;

    [ObservableProperty] private PeriodOption? _period;
    /// <summary>
    /// From and To start on today, which agrees with the Today period that LoadAsync selects first.
    /// </summary>
    [ObservableProperty] private DateTime? _from = DateTime.Today;
    [ObservableProperty] private DateTime? _to = DateTime.Today;
    [ObservableProperty] private StaffPick? _lawyer;
    [ObservableProperty] private LookupOption? _court;
    [ObservableProperty] private StatusFilterOption? _status;
    /// <summary>
    /// Set by OnPeriodChanged and true only for the custom period, the one case where date edits
    /// wait for Apply instead of reloading.
    /// </summary>
    [ObservableProperty] private bool _isCustomPeriod;
    /// <summary>
    /// Mirrors Rows.Count after every reload.
    /// </summary>
    [ObservableProperty] private int _count;

    /// <summary>The day the printed roll is for.</summary>
    [ObservableProperty] private DateTime? _rollDate = DateTime.Today;

    /// <summary>The inline session editor (scheduling new, or editing an existing one).</summary>
    [ObservableProperty] private SessionEditorViewModel? _editor;

    /// <summary>The inline outcome editor, shown when recording what happened.</summary>
    [ObservableProperty] private OutcomeEditorViewModel? _outcomeEditor;

    public SessionsPageViewModel(
        UiContext ui,
        IServiceProvider services,
        ISessionService sessions,
        BrinoMex.Core.Clients.IClientService clients,
        ILookupService lookups,
        IStaffService staff,
        IAuthorizationService authz,
        IModuleService modules,
        IPrintService print,
        ExportHelper export,
        AppNavigator navigator,
        LocalizationService localization)
        : base(ui)
    {
        _services = services;
        _sessions = sessions;
        _clients = clients;
        _lookups = lookups;
        _staff = staff;
        _authz = authz;
        _modules = modules;
        _print = print;
        _export = export;
        _navigator = navigator;
        _localization = localization;

        // The collections are created once and afterwards only cleared and refilled, so bindings
        // to them stay attached.
        Rows = [];
        Periods = [];
        Lawyers = [];
        Courts = [];
        Statuses = [];
    }

    public string Title => T("Nav_Sessions");

    public ObservableCollection<SessionRow> Rows { get; }

    public ObservableCollection<PeriodOption> Periods { get; }

    public ObservableCollection<StaffPick> Lawyers { get; }

    public ObservableCollection<LookupOption> Courts { get; }

    public ObservableCollection<StatusFilterOption> Statuses { get; }

    /// <summary>
    /// Rights are checked by module and action name; cancelling a session maps to the "delete"
    /// action.
    /// </summary>
    public bool CanCreate => _authz.Can("sessions", "create");

    public bool CanEdit => _authz.Can("sessions", "edit");

    public bool CanCancel => _authz.Can("sessions", "delete");

    /// <summary>
    /// Opening the matter needs both the cases module to be available and the right to view cases.
    /// </summary>
    public bool CanOpenCase => _modules.IsAvailable("cases") && _authz.Can("cases", "view");

    public bool CanEditSessions => CanEdit;

    public bool CanCancelSessions => CanCancel;

    /// <summary>Loads the filter options, defaults to today and all lawyers, then lists.</summary>
    public Task LoadAsync() => RunAsync(async () =>
    {
        _initializing = true;
        bool ar = _localization.IsArabic;

        // Each picker starts with an "all" entry (null lawyer id, Guid.Empty court id, null
        // status) that ReloadAsync and PrintRollAsync turn into no filter at all.
        Periods.Clear();
        Periods.Add(new PeriodOption(SessionPeriod.Today, T("Sessions_Today")));
        Periods.Add(new PeriodOption(SessionPeriod.Week, T("Sessions_Week")));
        Periods.Add(new PeriodOption(SessionPeriod.Custom, T("Sessions_Custom")));

        Lawyers.Clear();
        Lawyers.Add(new StaffPick(null, T("Sessions_AllLawyers")));
        foreach (StaffOption o in await _staff.GetOptionsAsync(null))
        {
            Lawyers.Add(new StaffPick(o.Id, o.Name));
        }

        Courts.Clear();
        Courts.Add(new LookupOption(System.Guid.Empty, T("Sessions_AllCourts")));
        // Court names come from the "Courts" lookup list, shown in the language picked by ar.
        foreach (LookupItem court in await _lookups.GetItemsAsync("Courts", true))
        {
            Courts.Add(new LookupOption(court.Id, court.DisplayName(ar)));
        }

        Statuses.Clear();
        Statuses.Add(new StatusFilterOption(null, T("Sessions_AllStatuses")));
        // One option per SessionStatus value, labelled by a key built from the enum name, so a
        // value named X uses "SessionStatus_X".
        foreach (SessionStatus status in System.Enum.GetValues<SessionStatus>())
        {
            Statuses.Add(new StatusFilterOption(status, T("SessionStatus_" + status)));
        }

        // Selecting Periods[0], the Today option, makes OnPeriodChanged set From and To to today;
        // the other hooks skip because _initializing is still true.
        Period = Periods[0];
        Lawyer = Lawyers[0];
        Court = Courts[0];
        Status = Statuses[0];
        _initializing = false;
        // The single list load after all defaults are in place.
        await ReloadAsync();
    });

    /// <summary>Re-reads the list from the filters.</summary>
    private async Task ReloadAsync()
    {
        // The "all" entries become nulls here: a lawyer pick with a null Id passes null, and the
        // Guid.Empty court becomes null rather than a court filter.
        IEnumerable<SessionEntry> entries = await _sessions.SearchAsync(new SessionQuery
        {
            From = From,
            To = To,
            LawyerId = Lawyer?.Id,
            CourtId = Court is { Id: var id } && id != System.Guid.Empty ? id : null,
            Status = Status?.Status
        });
        // Client names are reread on every reload and handed to BuildAsync, which resolves the
        // display text of each row.
        List<SessionRow> rows = await SessionRow.BuildAsync(
            entries, _lookups, _staff, await _clients.GetNamesAsync(), T, _localization.IsArabic);

        // Rows is refilled in place instead of replaced, since the property has no setter.
        Rows.Clear();
        foreach (SessionRow row in rows)
        {
            Rows.Add(row);
        }

        Count = Rows.Count;
    }

    [RelayCommand]
    private Task ApplyAsync() => RunAsync(async () =>
    {
        // The list is reloaded only when HasInvalidInput(null) returns false.
        if (!HasInvalidInput(null))
        {
            await ReloadAsync();
        }
    });

    /// <summary>Builds an editor bound to the shared save/cancel handling.</summary>
    private SessionEditorViewModel NewEditor()
    {
        // Saved closes the sheet, shows the saved message and reloads the list; Cancelled only
        // closes it.
        SessionEditorViewModel editor = _services.GetRequiredService<SessionEditorViewModel>();
        editor.Saved += async (_, _) =>
        {
            Editor = null;
            SuccessMessage = T("Common_Saved");
            await RunAsync(ReloadAsync);
        };
        editor.Cancelled += (_, _) => Editor = null;
        return editor;
    }

    /// <summary>Opens a blank editor, optionally preset to a date and/or a matter.</summary>
    public Task OpenNewAsync(DateTime? date, System.Guid? caseId = null) => RunAsync(async () =>
    {
        OutcomeEditor = null;
        SessionEditorViewModel editor = NewEditor();
        // Editor is assigned only after loading finishes, so the sheet appears already filled.
        await editor.LoadNewAsync(caseId, date);
        Editor = editor;
    });

    /// <summary>
    /// Opens a session for editing. Navigates to its day first so the page behind the
    /// sheet is showing the session, never another date.
    /// </summary>
    public Task OpenSessionAsync(System.Guid sessionId) => RunAsync(async () =>
    {
        SessionEntry? entry = await _sessions.GetAsync(sessionId);
        if (entry is null)
        {
            ErrorMessage = T("Err_NotFound");
            return;
        }

        // Narrows the page to the session's own day: a session at 14:30 gives From = To = that day
        // at midnight. Period is set to Custom after the dates, so OnPeriodChanged neither
        // overwrites them nor reloads, and the explicit ReloadAsync below does the listing.
        DateTime day = entry.Session.Date.Date;
        From = To = day;
        Period = Periods.First(p => p.Period == SessionPeriod.Custom);
        await ReloadAsync();

        // Editing only makes sense for a live session; a cancelled one just stays on the page.
        if (CanEdit && !entry.Session.IsCancelled)
        {
            SessionEditorViewModel editor = NewEditor();
            await editor.LoadEditAsync(entry.Session);
            Editor = editor;
        }
    });

    /// <summary>New session dated at the start of the current range, or today.</summary>
    [RelayCommand]
    private Task AddAsync() => OpenNewAsync(From ?? DateTime.Today, null);

    [RelayCommand]
    private Task EditSessionAsync(SessionRow row) => RunAsync(async () =>
    {
        OutcomeEditor = null;
        SessionEditorViewModel editor = NewEditor();
        await editor.LoadEditAsync(row.Session);
        Editor = editor;
    });

    /// <summary>Opens the outcome sheet for what happened at the hearing.</summary>
    [RelayCommand]
    private void RecordOutcome(SessionRow row)
    {
        // Closes any session editor so only the outcome sheet is open; the sheet is loaded with
        // the session and its case number before its handlers are attached.
        Editor = null;
        OutcomeEditorViewModel editor = _services.GetRequiredService<OutcomeEditorViewModel>();
        editor.Load(row.Session, row.Case.Number);
        editor.Saved += async (_, _) =>
        {
            OutcomeEditor = null;
            SuccessMessage = T("Common_Saved");
            await RunAsync(ReloadAsync);
        };
        editor.Cancelled += (_, _) => OutcomeEditor = null;
        OutcomeEditor = editor;
    }

    [RelayCommand]
    private Task CancelSessionAsync(SessionRow row) => RunAsync(async () =>
    {
        // Prompt returns null when the dialog is dismissed; otherwise values[0] holds the text of
        // its single reason field.
        string[]? values = Dialogs.Prompt(
            T("Sessions_CancelTitle"),
            Text.Format("Sessions_CancelConfirm", row.Case.Number, row.DateText + " " + row.TimeText),
            new[]
            {
                new BrinoMex.App.Views.Dialogs.PromptField(T("Sessions_CancelReason"),
                    BrinoMex.App.Views.Dialogs.PromptFieldKind.Multiline, true, null)
            },
            T("Sessions_CancelButton"),
            null);
        if (values is null)
        {
            return;
        }

        // The list is reloaded only when Check(result) returns true.
        BrinoMex.Core.Common.OperationResult result = await _sessions.CancelAsync(row.Session.Id, values[0]);
        if (Check(result))
        {
            await ReloadAsync();
        }
    });

    /// <summary>Jumps to the matter behind a hearing.</summary>
    [RelayCommand]
    private Task OpenCaseAsync(SessionRow row)
        => _navigator.OpenAsync<CasesPageViewModel>("cases", p => p.ShowDetailAsync(row.Case.Id));

    [RelayCommand]
    private Task ExportAsync() => RunAsync(async () =>
    {
        // Column order must match the order of the values in each row array built below.
        ExportColumn[] columns =
        [
            new(T("Field_SessionDate"), ExportKind.Date),
            new(T("Field_Case"), ExportKind.Text),
            new(T("Field_Client"), ExportKind.Text),
            new(T("Field_Court"), ExportKind.Text),
            new(T("Field_SessionType"), ExportKind.Text),
            new(T("Field_AttendingLawyer"), ExportKind.Text),
            new(T("Common_Status"), ExportKind.Text),
            new(T("Field_Outcome"), ExportKind.Text)
        ];
        // Exports the rows currently on screen, not a fresh query; the date goes out as the raw
        // Session.Date while the other cells are display text.
        await _export.ExportAsync(T("Nav_Sessions"), "BRINOMEX-sessions", columns,
            Rows.Select(r => new object?[]
            {
                r.Session.Date, r.CaseText, r.ClientName, r.CourtText, r.TypeName,
                r.LawyerName, r.StatusText, r.Outcome
            }).ToList());
    });

    /// <summary>Prints the daily cause roll for the chosen day, grouped by court.</summary>
    [RelayCommand]
    private Task PrintRollAsync() => RunAsync(async () =>
    {
        // The roll uses RollDate with the current lawyer and court picks, but ignores From, To and
        // the status filter.
        if (HasInvalidInput(null))
        {
            return;
        }

        DateTime day = RollDate ?? DateTime.Today;
        IReadOnlyList<RollLine> lines = await _sessions.GetRollAsync(day, Lawyer?.Id,
            Court is { Id: var id } && id != System.Guid.Empty ? id : null);

        // The session type and attending lawyer are already resolved on the rows, so the
        // roll reuses that mapping rather than rereading each one.
        List<SessionEntry> entries = [.. lines.Select(l => new SessionEntry(l.Session, l.Case))];
        // Roll lines are rebuilt into rows only to reuse their resolved court, type and lawyer
        // names.
        List<SessionRow> rows = await SessionRow.BuildAsync(
            entries, _lookups, _staff, await _clients.GetNamesAsync(), T, _localization.IsArabic);
        // Keyed by session id; the indexer lookups below expect BuildAsync to return a row for
        // every roll line.
        Dictionary<System.Guid, SessionRow> byId = rows.ToDictionary(r => r.Session.Id);

        // The subtitle is the date alone when both lawyer and court are "all", and gains each
        // chosen name after it, joined by " · ".
        List<string> subtitle = [day.ToString("dd/MM/yyyy")];
        if (Lawyer?.Id is not null)
        {
            subtitle.Add(Lawyer.Name);
        }
        if (Court is { Id: var courtId } && courtId != System.Guid.Empty)
        {
            subtitle.Add(Court.Name);
        }

        PrintDocumentBuilder builder = _print.NewDocument().Title(T("Sessions_Roll"), string.Join(" · ", subtitle));

        // An empty day prints the title with one note; the grouping loop below then adds nothing.
        if (lines.Count == 0)
        {
            builder.Text(T("Sessions_RollEmpty"));
        }

        // GroupBy keeps courts in order of their first appearance among the lines; a line with
        // empty court text falls under the "no court" heading.
        foreach (IGrouping<string, RollLine> group in lines.GroupBy(l => byId[l.Session.Id].CourtText))
        {
            builder.Section(string.IsNullOrEmpty(group.Key) ? T("Sessions_NoCourt") : group.Key);
            // The eight headers, eight cells per line and eight relative column widths must stay
            // aligned.
            builder.Grid(
                new[]
                {
                    T("Field_Time"), T("Field_CaseNumber"), T("Field_AutomatedNumber"), T("Field_Client"),
                    T("Cases_Opponents"), T("Field_SessionType"), T("Field_AttendingLawyer"),
                    T("Sessions_PreviousDecision")
                },
                group.Select(l => (IReadOnlyList<string>)new[]
                {
                    l.Session.Date.ToString("HH:mm"), l.Case.Number, l.AutomatedNumber, l.ClientName,
                    l.Opponents, byId[l.Session.Id].TypeName, byId[l.Session.Id].LawyerName,
                    l.PreviousDecision
                }),
                new[] { 0.75, 1.35, 1.2, 1.5, 1.5, 1.0, 1.2, 2.0 },
                11);
        }

        // The roll is opened in a preview titled with the roll name and day rather than sent
        // straight to print.
        _print.Preview(T("Sessions_Roll") + " — " + day.ToString("dd/MM/yyyy"), builder);
    });

    partial void OnPeriodChanged(PeriodOption? value)
    {
        // The custom period leaves From and To as the user set them.
        bool custom = value?.Period == SessionPeriod.Custom;
        IsCustomPeriod = custom;

        if (value?.Period == SessionPeriod.Today)
        {
            From = To = DateTime.Today;
        }
        else if (value?.Period == SessionPeriod.Week)
        {
            From = DateTime.Today;
            // The week covers today plus six more days, seven in all, so a Monday gives Monday
            // through the following Sunday.
            To = DateTime.Today.AddDays(6);
        }

        // A custom period waits for Apply, since the dates are usually still being changed.
        if (!_initializing && !custom)
        {
            RunAsync(ReloadAsync);
        }
    }

    /// <summary>
    /// Each of these filter changes relists at once unless LoadAsync is still assigning defaults.
    /// </summary>
    partial void OnLawyerChanged(StaffPick? value) { if (!_initializing) RunAsync(ReloadAsync); }

    partial void OnCourtChanged(LookupOption? value) { if (!_initializing) RunAsync(ReloadAsync); }

    partial void OnStatusChanged(StatusFilterOption? value) { if (!_initializing) RunAsync(ReloadAsync); }
}
