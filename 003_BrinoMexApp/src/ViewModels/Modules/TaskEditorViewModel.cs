/*
 * Backs the task editor form. LoadNewAsync or LoadEditAsync must run first: each stores the task
 * in _original, refills every option list, then selects values while _loading is set. After that
 * it loads hearings for the chosen case, recomputes whether the client picker is enabled, and
 * loads the custom fields. SaveAsync builds a fresh OfficeTask from the current selections and
 * sends it to create or update according to IsNew, raising Saved on success. Cancel only raises
 * Cancelled.
 */
using System.Collections.ObjectModel;
using BrinoMex.App.ViewModels.Settings;
using BrinoMex.App.Services;
using BrinoMex.Core.Cases;
using BrinoMex.Core.Clients;
using BrinoMex.Core.Common;
using BrinoMex.Core.Configuration;
using BrinoMex.Core.CustomFields;
using BrinoMex.Core.Modules;
using BrinoMex.Core.Security;
using BrinoMex.Core.Sessions;
using BrinoMex.Core.Staff;
using BrinoMex.Core.Tasks;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BrinoMex.App.ViewModels.Modules;

public sealed partial class TaskEditorViewModel : ViewModelBase
{
    private readonly ITaskService tasks;
    private readonly ICaseService cases;
    private readonly IClientService clients;
    private readonly ISessionService sessions;
    private readonly ILookupService lookups;
    private readonly IStaffService staff;
    private readonly ICustomFieldService customFields;
    private readonly IAuthorizationService authz;
    private readonly IModuleService modules;
    private readonly LocalizationService localization;
    /// <summary>
    /// Holds the task being edited, or a stub carrying the preset links for a new one. Its ids are
    /// passed to the option queries so current values stay listed, and its Id and CustomFields
    /// carry into the saved task.
    /// </summary>
    private OfficeTask _original = new();
    /// <summary>
    /// True while the load methods assign Case, so OnCaseChanged does nothing mid-load. The load
    /// methods reload sessions and the client state themselves afterwards.
    /// </summary>
    private bool _loading;

    [ObservableProperty] private bool _isNew = true;
    [ObservableProperty] private string _title = "";
    [ObservableProperty] private string _taskTitle = "";
    [ObservableProperty] private LookupOption? _type;
    [ObservableProperty] private LookupOption? _priority;
    [ObservableProperty] private LookupOption? _status;
    [ObservableProperty] private StaffPick? _assignee;
    [ObservableProperty] private DateTime? _dueDate;
    [ObservableProperty] private CaseChoice? _case;
    /// <summary>
    /// Clients reuse the CaseChoice pair of id and text; a null Id marks the None entry.
    /// </summary>
    [ObservableProperty] private CaseChoice? _client;
    [ObservableProperty] private SessionChoice? _session;
    [ObservableProperty] private string? _description;
    // الارتباط مثبت عند الإضافة من بطاقة (قضية/موكل)، فيُقفل اختيار الموكل.
    // ويُقفل كذلك متى اختيرت قضية (لا يُحفظ موكّل مع القضية).
    [ObservableProperty] private bool _linkFixed;
    [ObservableProperty] private bool _clientEnabled = true;

    public ObservableCollection<LookupOption> Types { get; } = [];
    public ObservableCollection<LookupOption> Priorities { get; } = [];
    public ObservableCollection<LookupOption> Statuses { get; } = [];
    public ObservableCollection<StaffPick> Assignees { get; } = [];
    public ObservableCollection<CaseChoice> CaseOptions { get; } = [];
    public ObservableCollection<CaseChoice> ClientOptions { get; } = [];
    public ObservableCollection<SessionChoice> SessionOptions { get; } = [];
    public CustomFieldsFormViewModel CustomFieldsForm { get; } = new();

    // إسناد القضايا/الجلسات إلى مهمة: يعتمد وحدة «القضايا» وصلاحية عرضها
    // (غيابها يُخفي الإسناد).
    public bool CasesAvailable =>
        modules.IsAvailable("cases") && authz.Can("cases", "view");
    /// <summary>
    /// Requires CasesAvailable as well, so hiding cases also hides hearings even when the sessions
    /// module is on.
    /// </summary>
    public bool SessionsAvailable =>
        CasesAvailable && modules.IsAvailable("sessions") && authz.Can("sessions", "view");

    public event EventHandler? Saved;
    public event EventHandler? Cancelled;

    public TaskEditorViewModel(UiContext ui, ITaskService tasks, ICaseService cases,
        IClientService clients, ISessionService sessions, ILookupService lookups,
        IStaffService staff, ICustomFieldService customFields, IAuthorizationService authz,
        IModuleService modules, LocalizationService localization) : base(ui)
    {
        this.tasks = tasks; this.cases = cases; this.clients = clients; this.sessions = sessions;
        this.lookups = lookups; this.staff = staff; this.customFields = customFields; this.authz = authz;
        this.modules = modules; this.localization = localization;
    }

    // التسمية الظاهرة، وإن عُطّلت القيمة (يُميّز بشارة في الاختيار/العرض).
    private string Label(LookupItem i) =>
        i.IsActive ? i.DisplayName(localization.IsArabic) : $"{i.DisplayName(localization.IsArabic)} ({T("Common_DisabledShort")})";

    public async Task LoadNewAsync(Guid? caseId = null, Guid? clientId = null, DateTime? due = null, Guid? assigneeId = null)
    {
        // Preset ids go into the stub so LoadListsAsync asks the services to include them among
        // the options.
        _original = new OfficeTask { CaseId = caseId, ClientId = clientId, AssigneeId = assigneeId, DueDate = due };
        IsNew = true;
        Title = T("Tasks_AddTitle");
        LinkFixed = caseId.HasValue || clientId.HasValue;
        await LoadListsAsync();
        _loading = true;
        TaskTitle = "";
        Type = null;
        // For a new task Type stays empty and Priority takes the first listed option.
        Priority = Priorities.FirstOrDefault();
        Status = Statuses.FirstOrDefault(s => s.Id != Guid.Empty);
        // Assignees[0] always exists because LoadListsAsync adds the None entry first, so this
        // fallback never throws.
        Assignee = Assignees.FirstOrDefault(a => a.Id == assigneeId) ?? Assignees[0];
        DueDate = due;
        Description = null;
        Case = CaseOptions.FirstOrDefault(c => c.Id == caseId) ?? CaseOptions[0];
        Client = ClientOptions.FirstOrDefault(c => c.Id == clientId) ?? ClientOptions[0];
        _loading = false;
        // Runs after _loading is cleared, with no current hearing, so the None entry is selected
        // even when a case was preset.
        await LoadSessionsAsync(null);
        UpdateClientEnabled();
        CustomFieldsForm.Load(await customFields.GetDefinitionsAsync("tasks", false), null, localization.IsArabic, T("Common_DisabledShort"));
    }

    public async Task LoadEditAsync(OfficeTask t)
    {
        _original = t;
        IsNew = false;
        Title = T("Tasks_EditTitle");
        LinkFixed = false;
        await LoadListsAsync();
        _loading = true;
        TaskTitle = t.Title;
        // Left null when the stored id is not among the returned options.
        Type = Types.FirstOrDefault(x => x.Id == t.TypeId);
        Priority = Priorities.FirstOrDefault(x => x.Id == t.PriorityId);
        Status = Statuses.FirstOrDefault(x => x.Id == t.StatusId);
        Assignee = Assignees.FirstOrDefault(a => a.Id == t.AssigneeId) ?? Assignees[0];
        DueDate = t.DueDate;
        Description = t.Description;
        Case = CaseOptions.FirstOrDefault(c => c.Id == t.CaseId) ?? CaseOptions[0];
        Client = ClientOptions.FirstOrDefault(c => c.Id == t.ClientId) ?? ClientOptions[0];
        _loading = false;
        // The stored hearing is reselected only if it is still among the case's non-cancelled
        // sessions; otherwise None is selected.
        await LoadSessionsAsync(t.SessionId);
        UpdateClientEnabled();
        CustomFieldsForm.Load(await customFields.GetDefinitionsAsync("tasks", false), t.CustomFields, localization.IsArabic, T("Common_DisabledShort"));
    }

    // بعض الأنواع/الحالات قد تُعطَّل بعد اختيارها على المهمة، فتُضمَّن عند
    // تحرير مهمة تستخدمها.
    private async Task LoadListsAsync()
    {
        await FillLookupAsync(Types, "TaskTypes", _original.TypeId);
        await FillLookupAsync(Priorities, "TaskPriorities", _original.PriorityId);
        await FillLookupAsync(Statuses, "TaskStatuses", _original.StatusId);
        Assignees.Clear();
        Assignees.Add(new StaffPick(null, T("Common_None")));
        // The current assignee id is passed so that person can still be listed for an existing
        // task.
        foreach (var s in await staff.GetOptionsAsync(_original.AssigneeId)) Assignees.Add(new StaffPick(s.Id, s.Name));
        CaseOptions.Clear();
        CaseOptions.Add(new CaseChoice(null, T("Common_None")));
        // When cases are unavailable only None is listed, so an existing CaseId falls back to None
        // and is saved as null.
        if (CasesAvailable)
            foreach (var c in await cases.GetOptionsAsync(_original.CaseId)) CaseOptions.Add(new CaseChoice(c.Id, c.ToString()));
        ClientOptions.Clear();
        ClientOptions.Add(new CaseChoice(null, T("Common_None")));
        foreach (var c in await clients.GetOptionsAsync(_original.ClientId)) ClientOptions.Add(new CaseChoice(c.Id, c.ToString()));
    }

    private async Task LoadSessionsAsync(Guid? current)
    {
        SessionOptions.Clear();
        SessionOptions.Add(new SessionChoice(null, T("Common_None")));
        // Matches only when a case with a non-null Id is selected; with None selected the list
        // holds just the None entry.
        if (SessionsAvailable && Case is { Id: { } caseId })
            foreach (var s in await sessions.SearchAsync(new SessionQuery { CaseId = caseId, IncludeCancelled = false }))
                SessionOptions.Add(new SessionChoice(s.Session.Id, s.Session.Date.ToString("dd/MM/yyyy HH:mm")));
        // Falls back to the None entry when current is null or not found.
        Session = SessionOptions.FirstOrDefault(s => s.Id == current) ?? SessionOptions[0];
    }

    /// <summary>
    /// Example: a selected case gives false; no case with LinkFixed false gives true; a new task
    /// opened from a client card stays false.
    /// </summary>
    private void UpdateClientEnabled() =>
        ClientEnabled = Case?.Id is null && !LinkFixed;

    partial void OnCaseChanged(CaseChoice? value)
    {
        // Skips the reload while the load methods are still assigning values.
        if (_loading) return;
        UpdateClientEnabled();
        // Runs without awaiting, through RunAsync. Passing null drops any hearing picked for the
        // previous case.
        _ = RunAsync(() => LoadSessionsAsync(null));
    }

    [RelayCommand]
    private Task SaveAsync() => RunAsync(async () =>
    {
        // Stops before building anything if any custom field holds invalid input.
        if (HasInvalidInput(CustomFieldsForm.Fields)) return;
        var t = new OfficeTask
        {
            Id = _original.Id,
            Title = TaskTitle,
            TypeId = Type?.Id,
            PriorityId = Priority?.Id,
            StatusId = Status?.Id,
            AssigneeId = Assignee?.Id,
            DueDate = DueDate,
            CaseId = Case?.Id,
            ClientId = Case?.Id is null ? Client?.Id : null,
            SessionId = Session?.Id,
            Description = Description,
            CustomFields = CustomFieldsForm.Collect(_original.CustomFields)
        };
        // Check turns the service result into a bool, and Saved is raised only when it is true.
        var saved = IsNew ? Check(await tasks.CreateAsync(t)) : Check(await tasks.UpdateAsync(t));
        if (saved) Saved?.Invoke(this, EventArgs.Empty);
    });

    [RelayCommand]
    private void Cancel() => Cancelled?.Invoke(this, EventArgs.Empty);

    private async Task FillLookupAsync(ObservableCollection<LookupOption> target, string key, Guid? current)
    {
        target.Clear();
        // Each item is added with its Label text, so inactive items kept for the current value
        // show the disabled mark.
        foreach (var i in await lookups.GetSelectableItemsAsync(key, current, null)) target.Add(new LookupOption(i.Id, Label(i)));
    }
}
