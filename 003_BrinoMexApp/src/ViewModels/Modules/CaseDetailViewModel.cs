/*
 * Shows one case in full and lets staff act on it without leaving the page. LoadAsync is the hub:
 * it fetches the case, fills every display collection, reloads sessions, linked work and finance,
 * then re-announces the permission flags that depend on the loaded record. Status, stage and
 * archive actions call the case service and, on success, run LoadAsync again to refresh
 * everything. Session actions open child editors or a prompt and reload only the sessions list.
 * The stage editor reloads courts and circuits when the selection above them changes, and a
 * loading flag stops that reload while a stage is being opened.
 */
using System.Collections.ObjectModel;
using BrinoMex.App.Services;
using BrinoMex.App.ViewModels.Settings;
using BrinoMex.App.Views.Dialogs;
using BrinoMex.Core.Audit;
using BrinoMex.Core.Cases;
using BrinoMex.Core.Configuration;
using BrinoMex.Core.CustomFields;
using BrinoMex.Core.Modules;
using BrinoMex.Core.Security;
using BrinoMex.Core.Sessions;
using BrinoMex.Core.Staff;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace BrinoMex.App.ViewModels.Modules;

/// <summary>
/// Full-page case details: a file-index header, metadata, opposing parties,
/// judgment stages (instances), finance wired for the live client+case context,
/// every session of the case and the linked tasks/notes/reminders.
/// </summary>
public sealed partial class CaseDetailViewModel : ViewModelBase, ISubPage
{
    /// <summary>
    /// Owning cases page; Back, Edit and the list/form switch go through it.
    /// </summary>
    private readonly CasesPageViewModel _host;
    /// <summary>
    /// Id of the case shown; it stays the same for the life of this view model and every service
    /// call uses it.
    /// </summary>
    private readonly Guid _id;
    private readonly IServiceProvider _services;
    private readonly ICaseService _cases;
    private readonly ISessionService _sessions;
    private readonly ILookupService _lookups;
    private readonly IStaffService _staff;
    private readonly ICustomFieldService _customFields;
    private readonly IAuditService _audit;
    private readonly IAuthorizationService _authz;
    private readonly IModuleService _modules;
    private readonly CaseDisplay _display;
    private readonly IPrintService _print;
    private readonly AppNavigator _navigator;
    private readonly LocalizationService _localization;

    public ObservableCollection<DetailField> Fields { get; } = new();
    public ObservableCollection<DetailField> CustomValues { get; } = new();
    public ObservableCollection<PartyRow> Opponents { get; } = new();
    public ObservableCollection<string> Team { get; } = new();
    public ObservableCollection<StageRow> Stages { get; } = new();
    public ObservableCollection<SessionRow> Sessions { get; } = new();
    public ObservableCollection<HistoryRow> StatusHistory { get; } = new();
    public ObservableCollection<HistoryRow> ChangeLog { get; } = new();
    public LinkedWorkViewModel Work { get; }
    public FinanceSummaryViewModel Finance { get; }

    [ObservableProperty] private bool _isStatusPanelOpen;
    [ObservableProperty] private LookupOption? _newStatus;
    [ObservableProperty] private string? _statusNote;
    public ObservableCollection<LookupOption> StatusOptions { get; } = new();

    /// <summary>
    /// Stage open in the editor, or null when adding one; its id is reused on save and its ids are
    /// passed to the option lookups.
    /// </summary>
    private CaseStage? _editingStage;
    /// <summary>
    /// True while OpenStageAsync fills the editor, so the degree and court change handlers do not
    /// reload and clear the lists it is filling.
    /// </summary>
    private bool _loadingStage;
    [ObservableProperty] private bool _isStageEditorOpen;
    [ObservableProperty]
    private LookupOption? _stageDegree;
    [ObservableProperty]
    private LookupOption? _stageCourt;
    [ObservableProperty] private LookupOption? _stageCircuit;
    [ObservableProperty] private string? _stageAutomatedNumber;
    [ObservableProperty] private string? _stageYear;
    [ObservableProperty] private DateTime? _stageFilingDate;
    [ObservableProperty] private string? _stageJudgment;
    [ObservableProperty] private DateTime? _stageJudgmentDate;
    [ObservableProperty] private string? _stageJudgmentText;
    public ObservableCollection<LookupOption> DegreeOptions { get; } = new();
    public ObservableCollection<LookupOption> StageCourtOptions { get; } = new();
    public ObservableCollection<LookupOption> StageCircuitOptions { get; } = new();

    [ObservableProperty] private SessionEditorViewModel? _sessionEditor;
    [ObservableProperty] private OutcomeEditorViewModel? _outcomeEditor;

    [ObservableProperty] private Case? _record;
    [ObservableProperty] private string _title = "";
    [ObservableProperty] private string _statusName = "";
    [ObservableProperty] private string? _statusColor;
    [ObservableProperty] private string? _archiveInfo;

    /// <summary>
    /// Before a record loads, Record?.IsArchived == false is false, so every edit, archive, restore
    /// and session-change flag stays off until LoadAsync finishes.
    /// </summary>
    public bool CanEdit => _authz.Can("cases", "edit") && Record?.IsArchived == false;
    public bool CanArchive => _authz.Can("cases", "delete") && Record?.IsArchived == false;
    public bool CanRestore => _authz.Can("cases", "delete") && Record?.IsArchived == true;
    /// <summary>
    /// Depends only on module and permission, not on the record, so the sessions list can show for
    /// archived cases while the session edit flags below stay off.
    /// </summary>
    public bool SessionsAvailable => _modules.IsAvailable("sessions") && _authz.Can("sessions", "view");
    public bool CanAddSession => SessionsAvailable && _authz.Can("sessions", "create") && Record?.IsArchived == false;
    public bool CanEditSessions => SessionsAvailable && _authz.Can("sessions", "edit") && Record?.IsArchived == false;
    public bool CanCancelSessions => SessionsAvailable && _authz.Can("sessions", "delete") && Record?.IsArchived == false;
    public bool CanOpenClient => _modules.IsAvailable("clients") && _authz.Can("clients", "view");

    /// <summary>Localised display label for a configuration item; inactive items are marked as disabled.</summary>
    private string Label(LookupItem i) => i.IsActive ? i.DisplayName(_localization.IsArabic) : i.DisplayName(_localization.IsArabic) + " (" + T("Common_DisabledShort") + ")";

    public CaseDetailViewModel(UiContext ui, CasesPageViewModel host, Guid id, IServiceProvider services,
        ICaseService cases, ISessionService sessions, ILookupService lookups, IStaffService staff,
        ICustomFieldService customFields, IAuditService audit, IAuthorizationService authz, IModuleService modules,
        CaseDisplay display, IPrintService print, AppNavigator navigator, LocalizationService localization) : base(ui)
    {
        _host = host;
        _id = id;
        _services = services;
        _cases = cases;
        _sessions = sessions;
        _lookups = lookups;
        _staff = staff;
        _customFields = customFields;
        _audit = audit;
        _authz = authz;
        _modules = modules;
        _display = display;
        _print = print;
        _navigator = navigator;
        _localization = localization;
        // Linked work and finance are resolved from the container rather than injected, and are
        // loaded with this case's ids at the end of LoadAsync.
        Work = services.GetRequiredService<LinkedWorkViewModel>();
        Finance = services.GetRequiredService<FinanceSummaryViewModel>();
    }

    public async Task LoadAsync()
    {
        // A missing case throws instead of showing an empty page; callers see the localised
        // not-found message.
        var record = await _cases.GetAsync(_id) ?? throw new InvalidOperationException(T("Err_NotFound"));
        // The display cache must load first because every name, status and court lookup below
        // reads from it.
        await _display.LoadAsync();
        Record = record;
        Title = record.Number + " · " + record.Subject;
        // A null status id is looked up as Guid.Empty; when nothing matches, the name is empty and
        // status stays null, so StatusColor is null too.
        StatusName = _display.Statuses.TryGetValue(record.StatusId ?? Guid.Empty, out var status) ? status.DisplayName(_display.Arabic) : "";
        StatusColor = status?.Color;

        // Rows with no value are dropped, so an empty close date or notes leaves no blank line.
        // The claim amount uses invariant culture with three decimals, e.g. 12345.5 becomes
        // "12,345.500".
        DetailFields.Fill(Fields, new[]
        {
            new DetailField(T("Field_CaseNumber"), record.Number),
            new DetailField(T("Field_Subject"), record.Subject),
            new DetailField(T("Field_CaseType"), _display.Name(_display.Types, record.TypeId)),
            new DetailField(T("Field_CaseStatus"), StatusName),
            new DetailField(T("Field_Client"), _display.ClientNames.GetValueOrDefault(record.ClientId, "")),
            new DetailField(T("Field_ClientRole"), _display.Name(_display.Roles, record.ClientRoleId)),
            new DetailField(T("Field_ResponsibleLawyer"), await _display.StaffNameAsync(record.ResponsibleLawyerId)),
            new DetailField(T("Field_ClaimAmount"), record.ClaimAmount?.ToString("#,0.000", System.Globalization.CultureInfo.InvariantCulture)),
            new DetailField(T("Field_OpenDate"), record.OpenDate.ToString("dd/MM/yyyy")),
            new DetailField(T("Field_CloseDate"), record.CloseDate?.ToString("dd/MM/yyyy")),
            new DetailField(T("Field_Court"), _display.CourtText(record.CurrentStage)),
            new DetailField(T("Field_AutomatedNumber"), record.CurrentStage?.AutomatedNumber),
            new DetailField(T("Field_Notes"), record.Notes),
        }.Where(f => f.HasValue));
        DetailFields.Fill(CustomValues, await DetailFields.CustomAsync(_customFields, "cases", record.CustomFields, _display.Arabic));

        Team.Clear();
        // Team members are resolved one at a time in the record's order, and each name lookup is
        // awaited before the next.
        foreach (var id in record.TeamIds) Team.Add(await _display.StaffNameAsync(id));

        Opponents.Clear();
        foreach (var party in record.Opponents)
            Opponents.Add(new PartyRow(party.Name, _display.Name(_display.Roles, party.RoleId), party.Lawyer, party.Notes));

        var current = record.CurrentStage;
        Stages.Clear();
        // Stages with no filing date sort first because they count as DateTime.MinValue; ties are
        // broken by creation time.
        foreach (var stage in record.Stages.OrderBy(s => s.FilingDate ?? DateTime.MinValue).ThenBy(s => s.CreatedAt))
            Stages.Add(new StageRow(stage, _display.Name(_display.Degrees, stage.DegreeId), _display.CourtText(stage), ReferenceEquals(stage, current)));

        StatusHistory.Clear();
        foreach (var change in record.StatusHistory.OrderByDescending(h => h.Date))
        {
            // The first status entry has no previous status and shows only the new one; later
            // entries read "from ← to", e.g. "Open ← Closed", and any non-blank note follows after
            // " — ".
            var header = change.FromStatusId is null
                ? _display.Name(_display.Statuses, change.ToStatusId)
                : _display.Name(_display.Statuses, change.FromStatusId) + " ← " + _display.Name(_display.Statuses, change.ToStatusId);
            if (!string.IsNullOrWhiteSpace(change.Note)) header += " — " + change.Note;
            StatusHistory.Add(new HistoryRow(change.Date.ToString("dd/MM/yyyy HH:mm"), change.Username, header));
        }

        ChangeLog.Clear();
        // The audit log is queried by the case id as a string, so only entries recorded under that
        // key show here.
        foreach (var entry in await _audit.ForEntityAsync(record.Id.ToString()))
            ChangeLog.Add(new HistoryRow(entry.Timestamp.ToString("dd/MM/yyyy HH:mm"), entry.Username, entry.Details));

        // The archive line is set only for archived cases; a missing reason shows as "—".
        ArchiveInfo = record.IsArchived ? Text.Format("Archive_Info", DetailFields.Date(record.ArchivedAt), record.ArchiveReason ?? "—") : null;
        await LoadSessionsAsync();
        await Work.LoadAsync(record.Id, null, null, record.IsArchived);
        await Finance.LoadAsync(null, record.Id, record.ClientId, record.IsArchived);
        // The permission flags are computed properties with no change events of their own, so they
        // are raised by hand once Record and its archive state are in place.
        foreach (var property in new[] { nameof(CanEdit), nameof(CanArchive), nameof(CanRestore), nameof(CanAddSession), nameof(CanEditSessions), nameof(CanCancelSessions), nameof(SessionsAvailable) })
            OnPropertyChanged(property);
    }

    /// <summary>This case's sessions, read through the sessions module's own service, newest first.</summary>
    private async Task LoadSessionsAsync()
    {
        // The list is cleared before the availability check, so it is empty, not stale, when
        // sessions cannot be viewed.
        Sessions.Clear();
        if (!SessionsAvailable) return;
        // Sessions are read through the sessions service filtered by this case id, then turned
        // into display rows with the shared lookups and client names.
        var rows = await SessionRow.BuildAsync(await _sessions.SearchAsync(new SessionQuery { CaseId = _id }), _lookups, _staff, _display.ClientNames, T, _display.Arabic);
        foreach (var row in rows.OrderByDescending(r => r.Session.Date)) Sessions.Add(row);
    }

    [RelayCommand]
    private Task BackAsync() => _host.ShowListAsync();

    [RelayCommand]
    private Task EditAsync() => _host.ShowFormAsync(_id, null);

    [RelayCommand]
    private Task OpenStatusPanelAsync() => RunAsync(async () =>
    {
        StatusOptions.Clear();
        // Options are rebuilt each time the panel opens, so status items edited in settings since
        // the last open are included.
        foreach (var item in await _lookups.GetItemsAsync("CaseStatuses", false))
            StatusOptions.Add(new LookupOption(item.Id, item.DisplayName(_display.Arabic)));
        // The current status is preselected when it is still among the options, otherwise the
        // first option; with no options, NewStatus is null and Save does nothing.
        NewStatus = StatusOptions.FirstOrDefault(s => s.Id == Record?.StatusId) ?? StatusOptions.FirstOrDefault();
        StatusNote = null;
        IsStatusPanelOpen = true;
    });

    [RelayCommand]
    private void CloseStatusPanel()
    {
        IsStatusPanelOpen = false;
        ErrorMessage = null;
    }

    [RelayCommand]
    private Task SaveStatusAsync() => RunAsync(async () =>
    {
        if (NewStatus is null) return;
        var result = await _cases.ChangeStatusAsync(_id, NewStatus.Id, StatusNote);
        // When the service rejects the change, Check handles the result and the panel stays open
        // with the user's choice intact.
        if (!Check(result)) return;
        IsStatusPanelOpen = false;
        await LoadAsync();
    });

    private async Task LoadStageOptionsAsync(CaseStage? current)
    {
        DegreeOptions.Clear();
        // Degrees are listed for the stage being edited, with its current degree id passed along;
        // inactive items that come back are labelled as disabled.
        foreach (var item in await _lookups.GetSelectableItemsAsync("LitigationDegrees", current?.DegreeId))
            DegreeOptions.Add(new LookupOption(item.Id, Label(item)));
    }

    private async Task LoadStageCourtsAsync()
    {
        StageCourtOptions.Clear();
        if (StageDegree is null) return;
        foreach (var item in await _lookups.GetSelectableItemsAsync("Courts", _editingStage?.CourtId))
            if (item.SecondaryParentId == StageDegree.Id) StageCourtOptions.Add(new LookupOption(item.Id, Label(item)));
    }

    private async Task LoadStageCircuitsAsync()
    {
        StageCircuitOptions.Clear();
        if (StageCourt is null) return;
        foreach (var item in await _lookups.GetSelectableItemsAsync("Circuits", _editingStage?.CircuitId, StageCourt.Id))
            if (item.ParentId == StageCourt.Id) StageCircuitOptions.Add(new LookupOption(item.Id, Label(item)));
    }

    partial void OnStageDegreeChanged(LookupOption? value)
    {
        if (_loadingStage) return;
        // Changing the degree reloads courts first and then clears the court, which in turn fires
        // the court handler and empties the circuits. This runs without being awaited, so the
        // lists refresh just after the property changes.
        _ = RunAsync(async () =>
        {
            await LoadStageCourtsAsync();
            StageCourt = null;
        });
    }

    partial void OnStageCourtChanged(LookupOption? value)
    {
        if (_loadingStage) return;
        // Clearing the circuit after the reload stops a circuit of the previous court from staying
        // selected.
        _ = RunAsync(async () =>
        {
            await LoadStageCircuitsAsync();
            StageCircuit = null;
        });
    }

    [RelayCommand]
    private Task AddStageAsync() => OpenStageAsync(null);

    [RelayCommand]
    private Task EditStageAsync(StageRow row) => OpenStageAsync(row.Stage);

    private Task OpenStageAsync(CaseStage? stage) => RunAsync(async () =>
    {
        _editingStage = stage;
        // With the flag set, the chained handlers stay quiet, so each list is loaded explicitly
        // here in order degree, court, circuit, and each selection is made only after its list
        // exists.
        _loadingStage = true;
        await LoadStageOptionsAsync(stage);
        StageDegree = DegreeOptions.FirstOrDefault(d => d.Id == stage?.DegreeId);
        await LoadStageCourtsAsync();
        StageCourt = StageCourtOptions.FirstOrDefault(c => c.Id == stage?.CourtId);
        await LoadStageCircuitsAsync();
        StageCircuit = StageCircuitOptions.FirstOrDefault(c => c.Id == stage?.CircuitId);
        StageAutomatedNumber = stage?.AutomatedNumber;
        // A new stage, or one with no year, starts at the current calendar year.
        StageYear = stage?.Year?.ToString() ?? DateTime.Today.Year.ToString();
        StageFilingDate = stage?.FilingDate;
        StageJudgment = stage?.Judgment;
        StageJudgmentDate = stage?.JudgmentDate;
        StageJudgmentText = stage?.JudgmentText;
        // The flag is cleared before the editor opens, so later user changes to degree or court
        // reload the lists below them.
        _loadingStage = false;
        IsStageEditorOpen = true;
    });

    [RelayCommand]
    private void CancelStage()
    {
        IsStageEditorOpen = false;
        ErrorMessage = null;
    }

    [RelayCommand]
    private Task SaveStageAsync() => RunAsync(async () =>
    {
        if (HasInvalidInput(null)) return;
        int? year = null;
        // A blank year saves as null. Otherwise the trimmed text must be plain digits:
        // NumberStyles.None rejects signs, inner spaces and separators, so " 2024 " gives 2024 but
        // "2,024" or "-5" shows the year error and saves nothing.
        if (!string.IsNullOrWhiteSpace(StageYear))
        {
            if (!int.TryParse(StageYear.Trim(), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var parsedYear)) { ErrorMessage = T("Err_YearRange"); return; }
            year = parsedYear;
        }
        var stage = new CaseStage
        {
            Id = _editingStage?.Id ?? Guid.NewGuid(),
            DegreeId = StageDegree?.Id, CourtId = StageCourt?.Id, CircuitId = StageCircuit?.Id,
            AutomatedNumber = StageAutomatedNumber, Year = year, FilingDate = StageFilingDate,
            Judgment = StageJudgment, JudgmentDate = StageJudgmentDate, JudgmentText = StageJudgmentText,
        };
        var result = await _cases.SaveStageAsync(_id, stage);
        if (!Check(result)) return;
        IsStageEditorOpen = false;
        // A full reload follows because a saved stage can change the current court and automated
        // number in the header fields.
        await LoadAsync();
    });

    [RelayCommand]
    private Task AddSessionAsync() => RunAsync(async () =>
    {
        // Only one inline editor is shown at a time, so an open outcome editor is closed first.
        OutcomeEditor = null;
        var editor = _services.GetRequiredService<SessionEditorViewModel>();
        // Handlers are attached before loading so a save always closes the editor and refreshes
        // just the sessions list, not the whole case.
        editor.Saved += async (_, _) => { SessionEditor = null; await RunAsync(LoadSessionsAsync); };
        editor.Cancelled += (_, _) => SessionEditor = null;
        // A new session is tied to this case and starts on today's date.
        await editor.LoadNewAsync(_id, DateTime.Today);
        SessionEditor = editor;
    });

    [RelayCommand]
    private Task EditSessionAsync(SessionRow row) => RunAsync(async () =>
    {
        OutcomeEditor = null;
        var editor = _services.GetRequiredService<SessionEditorViewModel>();
        editor.Saved += async (_, _) => { SessionEditor = null; await RunAsync(LoadSessionsAsync); };
        editor.Cancelled += (_, _) => SessionEditor = null;
        // The editor is loaded from the row's session object, so it shows the values from the last
        // sessions load.
        await editor.LoadEditAsync(row.Session);
        SessionEditor = editor;
    });

    [RelayCommand]
    private void RecordOutcome(SessionRow row)
    {
        // Opening an outcome editor closes any session editor, so only one form is visible.
        SessionEditor = null;
        var editor = _services.GetRequiredService<OutcomeEditorViewModel>();
        // The case number is passed for display, together with the session whose outcome is
        // recorded.
        editor.Load(row.Session, row.Case.Number);
        editor.Saved += async (_, _) => { OutcomeEditor = null; await RunAsync(LoadSessionsAsync); };
        editor.Cancelled += (_, _) => OutcomeEditor = null;
        OutcomeEditor = editor;
    }

    [RelayCommand]
    private Task CancelSessionAsync(SessionRow row) => RunAsync(async () =>
    {
        // The confirmation names the case number and the session date and time, and asks for a
        // multi-line reason.
        var values = Dialogs.Prompt(T("Sessions_CancelTitle"),
            Text.Format("Sessions_CancelConfirm", row.Case.Number, row.DateText + " " + row.TimeText),
            new[] { new PromptField(T("Sessions_CancelReason"), PromptFieldKind.Multiline, true, null) },
            T("Sessions_CancelButton"), null);
        // A null result means the prompt was dismissed, so nothing is cancelled; otherwise the
        // first entered value is sent as the reason.
        if (values is null) return;
        var result = await _sessions.CancelAsync(row.Session.Id, values[0]);
        if (Check(result)) await LoadSessionsAsync();
    });

    [RelayCommand]
    private Task ArchiveAsync() => RunAsync(async () =>
    {
        // Archiving asks the service for blockers first and stops before any prompt if there are
        // any.
        var blockers = await _cases.GetArchiveBlockersAsync(_id);
        if (blockers.Count > 0)
        {
            // Each blocker is shown on its own bulleted line under the general message, e.g. two
            // blockers give the message plus two "• " lines.
            Dialogs.Error(T("Archive_Title"), T("Err_ArchiveBlocked") + Environment.NewLine + string.Join(Environment.NewLine, blockers.Select(b => "• " + b)));
            return;
        }
        // The prompt shows the page title (number · subject) and collects an archive reason before
        // the service call.
        var archive = Dialogs.Prompt(T("Archive_Title"), Text.Format("Archive_Confirm", Title),
            new[] { new PromptField(T("Archive_Reason"), PromptFieldKind.Multiline, false, null) },
            T("Common_Archive"), null);
        if (archive is null) return;
        var result = await _cases.ArchiveAsync(_id, archive[0]);
        // Reloading after archiving turns off the edit flags and shows the archive line.
        if (Check(result)) await LoadAsync();
    });

    [RelayCommand]
    private Task RestoreAsync() => RunAsync(async () =>
    {
        // Restore runs without a confirmation prompt and reloads the page only when the service
        // reports success.
        var result = await _cases.RestoreAsync(_id);
        if (Check(result)) await LoadAsync();
    });

    [RelayCommand]
    private void Print()
    {
        // The summary is built from the collections filled by the last load, so it prints exactly
        // what the page shows, not fresh data.
        var doc = _print.NewDocument().Title(T("Print_CaseSummary"), Title)
            .Fields(Fields.Select(f => (f.Label, f.Value)));
        // Team names are joined with the Arabic comma into a single field.
        if (Team.Count > 0) doc.Fields((T("Field_Team"), string.Join("، ", Team)));
        // The custom fields section is added only when at least one value is present.
        if (CustomValues.Any(v => v.HasValue)) doc.Section(T("Settings_CustomFields")).Fields(CustomValues.Select(f => (f.Label, f.Value)));
        if (Opponents.Count > 0)
            doc.Section(T("Cases_Opponents")).Grid(new[] { T("Field_Name"), T("Field_PartyRole"), T("Field_OpponentLawyer"), T("Field_Notes") },
                Opponents.Select(o => (IReadOnlyList<string?>)new string?[] { o.Name, o.RoleName, o.Lawyer, o.Notes }));
        // Each grid gets a width weight per column, and the weights must match the headers in
        // count and order: seven for stages, five for sessions.
        if (Stages.Count > 0)
            doc.Section(T("Cases_Stages")).Grid(new[] { T("Field_Degree"), T("Field_Court"), T("Field_AutomatedNumber"), T("Field_Year"), T("Field_FilingDate"), T("Field_Judgment"), T("Field_JudgmentDate") },
                Stages.Select(s => (IReadOnlyList<string?>)new string?[] { s.DegreeName, s.CourtText, s.AutomatedNumber, s.YearText, s.FilingDate, s.Judgment, s.JudgmentDate }),
                new[] { 1.0, 2.0, 1.1, 0.6, 1.0, 1.8, 1.0 });
        if (Sessions.Count > 0)
            doc.Section(T("Nav_Sessions")).Grid(new[] { T("Field_SessionDate"), T("Field_Court"), T("Field_SessionType"), T("Common_Status"), T("Field_Outcome") },
                Sessions.Select(s => (IReadOnlyList<string?>)new string?[] { s.DateText + " " + s.TimeText, s.CourtText, s.TypeName, s.StatusText, s.Outcome }),
                new[] { 1.2, 1.8, 1.1, 0.9, 2.6 });
        // The preview caption adds the case number, which is empty if no record is loaded.
        _print.Preview(T("Print_CaseSummary") + " — " + Record?.Number, doc);
    }

    /// <summary>
    /// Before a record loads this does nothing; otherwise it opens the clients module and then
    /// shows this case's client.
    /// </summary>
    [RelayCommand]
    private Task OpenClientAsync() => Record == null ? Task.CompletedTask : _navigator.OpenAsync<ClientsPageViewModel>("clients", p => p.ShowDetailAsync(Record.ClientId));
}
