/*
 * Drives the office task list by turning the selected view and filters into one task search and
 * rebuilding the Rows shown from its results. LoadAsync fills the view and filter choices, puts an
 * "all" entry first in each list, selects those first entries and then runs one reload. After
 * that, every filter change reloads on its own. Create and edit go through a TaskEditorViewModel
 * whose Saved and Cancelled events close it. Complete, archive and restore call the task service
 * and reload only when Check accepts the result.
 */
using System.Collections.ObjectModel;
using BrinoMex.App.Services;
using BrinoMex.App.ViewModels.Settings;
using BrinoMex.App.Views.Dialogs;
using BrinoMex.Core.Cases;
using BrinoMex.Core.Clients;
using BrinoMex.Core.Common;
using BrinoMex.Core.Configuration;
using BrinoMex.Core.Export;
using BrinoMex.Core.Modules;
using BrinoMex.Core.Security;
using BrinoMex.Core.Staff;
using BrinoMex.Core.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace BrinoMex.App.ViewModels.Modules;

/// <summary>Office-wide task list ("My tasks / All / Overdue"):
/// filters (status/priority/assignee/include completed+archived/search),
/// create/edit/complete/archive/restore, open the case, export.</summary>
public sealed partial class TasksPageViewModel : ViewModelBase, IPageViewModel
{
    private readonly IServiceProvider _services;
    private readonly ITaskService _tasks;
    private readonly IClientService _clients;
    private readonly ILookupService _lookups;
    private readonly IStaffService _staff;
    private readonly ICaseAccessPolicy _access;
    private readonly IAuthorizationService _authz;
    private readonly IModuleService _modules;
    private readonly ExportHelper _export;
    private readonly AppNavigator _navigator;
    private readonly LocalizationService _localization;

    /// <summary>
    /// While true, the filter change handlers skip reloading, so LoadAsync can set four filters
    /// without starting four searches.
    /// </summary>
    private bool _initializing;

    public TasksPageViewModel(UiContext ui, IServiceProvider services, ITaskService tasks,
        IClientService clients, ILookupService lookups, IStaffService staff,
        ICaseAccessPolicy access, IAuthorizationService authz, IModuleService modules,
        ExportHelper export, AppNavigator navigator, LocalizationService localization)
        : base(ui)
    {
        _services = services; _tasks = tasks; _clients = clients; _lookups = lookups;
        _staff = staff; _access = access; _authz = authz; _modules = modules;
        _export = export; _navigator = navigator; _localization = localization;
    }

    public string Title => T("Nav_Tasks");
    public ObservableCollection<TaskRow> Rows { get; } = [];
    public ObservableCollection<TaskViewOption> Views { get; } = [];
    public ObservableCollection<LookupOption> StatusOptions { get; } = [];
    public ObservableCollection<LookupOption> PriorityOptions { get; } = [];
    public ObservableCollection<StaffPick> AssigneeOptions { get; } = [];

    [ObservableProperty] private TaskViewOption? _view;
    [ObservableProperty] private LookupOption? _statusFilter;
    [ObservableProperty] private LookupOption? _priorityFilter;
    [ObservableProperty] private StaffPick? _assigneeFilter;
    [ObservableProperty] private bool _includeCompleted;
    [ObservableProperty] private bool _includeArchived;
    [ObservableProperty] private string _search = "";
    [ObservableProperty] private int _count;
    [ObservableProperty] private string? _hint;
    [ObservableProperty] private TaskEditorViewModel? _editor;

    /// <summary>
    /// These permission flags are read from the authorization and module services on every access
    /// and are not cached.
    /// </summary>
    public bool CanCreate => _authz.Can("tasks", "create");
    public bool CanEditTasks => _authz.Can("tasks", "edit");
    public bool CanArchiveTasks => _authz.Can("tasks", "delete");
    public bool CanOpenCase => _modules.IsAvailable("cases")
        && _authz.Can("cases", "view");

    /// <summary>
    /// Each filter change starts its own reload, so every change to Search, such as each edit of
    /// the text, runs a full search.
    /// </summary>
    partial void OnViewChanged(TaskViewOption? value) => Reload();
    partial void OnStatusFilterChanged(LookupOption? value) => Reload();
    partial void OnPriorityFilterChanged(LookupOption? value) => Reload();
    partial void OnAssigneeFilterChanged(StaffPick? value) => Reload();
    partial void OnIncludeCompletedChanged(bool value) => Reload();
    partial void OnIncludeArchivedChanged(bool value) => Reload();
    partial void OnSearchChanged(string value) => Reload();

    /// <summary>
    /// The task returned by RunAsync is discarded, so the property setter does not wait for the
    /// search.
    /// </summary>
    private void Reload()
    { if (!_initializing) RunAsync(ReloadAsync); }
    /// <summary>
    /// Turns the Guid.Empty "all" entry, or a null selection, into a null filter. For example,
    /// StatusOptions[0] gives a null StatusId, while a real status gives its own id.
    /// </summary>
    internal static Guid? UuidOf(LookupOption? o) => o is { Id: var id } && id != Guid.Empty ? id : null;

    public Task LoadAsync() => RunAsync(async () =>
    {
        // Set before the option lists are rebuilt, because selecting the first entries below
        // raises the change handlers.
        _initializing = true;
        var ar = _localization.IsArabic;
        var staffId = await _access.CurrentStaffIdAsync();
        // The Mine view is offered only when the user is linked to a staff member, so Views[0] is
        // Mine when linked and All when not.
        var mineAvailable = staffId is not null;
        Views.Clear();
        if (mineAvailable) Views.Add(new TaskViewOption(TaskView.Mine, T("Tasks_Mine")));
        Views.Add(new TaskViewOption(TaskView.All, T("Tasks_All")));
        Views.Add(new TaskViewOption(TaskView.Overdue, T("Tasks_Overdue")));

        StatusOptions.Clear();
        // The first entry uses Guid.Empty, which UuidOf maps to no status filter.
        StatusOptions.Add(new LookupOption(Guid.Empty, T("Cases_AllStatuses")));
        foreach (var item in await _lookups.GetItemsAsync("TaskStatuses"))
            StatusOptions.Add(new LookupOption(item.Id, item.DisplayName(ar)));
        PriorityOptions.Clear();
        PriorityOptions.Add(new LookupOption(Guid.Empty, T("Tasks_AllPriorities")));
        foreach (var item in await _lookups.GetItemsAsync("TaskPriorities"))
            PriorityOptions.Add(new LookupOption(item.Id, item.DisplayName(ar)));
        AssigneeOptions.Clear();
        // The assignee "all" entry uses a null id, which goes straight into TaskQuery.AssigneeId
        // as no filter.
        AssigneeOptions.Add(new StaffPick(null, T("Tasks_AllAssignees")));
        foreach (var staff in await _staff.GetOptionsAsync())
            AssigneeOptions.Add(new StaffPick(staff.Id, staff.Name));

        // Every list choice goes back to its first entry. IncludeCompleted, IncludeArchived and
        // Search keep their earlier values.
        View = Views[0];
        StatusFilter = StatusOptions[0];
        PriorityFilter = PriorityOptions[0];
        AssigneeFilter = AssigneeOptions[0];
        Hint = mineAvailable ? null : T("Tasks_NoStaffLink");
        // Cleared before the explicit reload, so later filter changes reload again.
        _initializing = false;
        await ReloadAsync();
    });

    private async Task ReloadAsync()
    {
        var isLatest = BeginReload();
        // A null View is searched as All. IncludeCompleted is passed as IncludeFinal.
        var entries = await _tasks.SearchAsync(new TaskQuery
        {
            View = View?.View ?? TaskView.All,
            Search = Search,
            StatusId = UuidOf(StatusFilter),
            PriorityId = UuidOf(PriorityFilter),
            AssigneeId = AssigneeFilter?.Id,
            IncludeFinal = IncludeCompleted,
            IncludeArchived = IncludeArchived,
        });
        // Client names are fetched again on every reload and given to row building along with the
        // lookups and staff.
        var names = await _clients.GetNamesAsync();
        var rows = await TaskRow.BuildAsync(entries, _lookups, _staff, names, _localization.IsArabic);
        if (!isLatest()) return;
        // Rows is cleared only after every await has finished, so the previous list stays visible
        // until the new rows are ready.
        Rows.Clear();
        foreach (var row in rows) Rows.Add(row);
        Count = Rows.Count;
    }

    private TaskEditorViewModel NewEditor()
    {
        // Each editor comes fresh from the service container, and GetRequiredService throws if
        // none is registered.
        var editor = _services.GetRequiredService<TaskEditorViewModel>();
        // On save, the editor is closed, a saved message is shown and the list is reloaded. Cancel
        // only closes the editor.
        editor.Saved += async (_, _) =>
        {
            Editor = null;
            SuccessMessage = T("Common_Saved");
            await RunAsync(ReloadAsync);
        };
        editor.Cancelled += (_, _) => Editor = null;
        return editor;
    }

    /// <summary>New task, optionally pre-dated, assigned by default to the
    /// current staff member.</summary>
    public Task OpenNewAsync(DateTime? due) => RunAsync(async () =>
    {
        var editor = NewEditor();
        // The current staff id is the default assignee, and it is null when the user has no staff
        // link.
        await editor.LoadNewAsync(due: due, assigneeId: await _access.CurrentStaffIdAsync());
        Editor = editor;
    });

    /// <summary>Open one task by id; nothing opens for an archived task or
    /// without permission to edit tasks.</summary>
    public Task OpenTaskAsync(Guid id) => RunAsync(async () =>
    {
        var entry = await _tasks.GetAsync(id);
        if (entry is null) { ErrorMessage = T("Err_NotFound"); return; }
        // A missing task reports an error, while a lack of edit permission or an archived task
        // returns without any message.
        if (!CanEditTasks || entry.Task.IsArchived) return;
        var editor = NewEditor();
        await editor.LoadEditAsync(entry.Task);
        Editor = editor;
    });

    [RelayCommand]
    private Task AddAsync() => OpenNewAsync(null);

    [RelayCommand]
    private Task EditTaskAsync(TaskRow row) => RunAsync(async () =>
    {
        var editor = NewEditor();
        // Uses the Task held by the row from the last reload, without fetching it again.
        await editor.LoadEditAsync(row.Task);
        Editor = editor;
    });

    [RelayCommand]
    private Task CompleteTaskAsync(TaskRow row) => RunAsync(async () =>
    {
        var result = await _tasks.CompleteAsync(row.Task.Id);
        if (Check(result)) await ReloadAsync();
    });

    [RelayCommand]
    private Task ArchiveTaskAsync(TaskRow row) => RunAsync(async () =>
    {
        // The same command restores an archived row without asking and archives any other row
        // after asking for a reason.
        if (row.IsArchived)
        {
            var restored = await _tasks.RestoreAsync(row.Task.Id);
            if (Check(restored)) await ReloadAsync();
            return;
        }
        var input = Dialogs.Prompt(T("Archive_Title"), Text.Format("Archive_Confirm", row.Title),
            [new PromptField(T("Archive_Reason"), PromptFieldKind.Multiline)], T("Common_Archive"));
        // A null result means the dialog was dismissed, and input[0] is the single reason field.
        if (input is null) return;
        var result = await _tasks.ArchiveAsync(row.Task.Id, input[0]);
        if (Check(result)) await ReloadAsync();
    });

    [RelayCommand]
    private Task OpenCaseAsync(TaskRow row)
    {
        // A task with no case does nothing.
        if (row.Task.CaseId is not { } cid) return Task.CompletedTask;
        // Navigates to the cases module, then shows that case's details on the page.
        return _navigator.OpenAsync<CasesPageViewModel>("cases", p => p.ShowDetailAsync(cid));
    }

    [RelayCommand]
    private Task ExportAsync() => RunAsync(async () =>
    {
        var columns = new[]
        {
            new ExportColumn(T("Field_Title")), new ExportColumn(T("Field_TaskType")),
            new ExportColumn(T("Field_Priority")), new ExportColumn(T("Field_TaskStatus")),
            new ExportColumn(T("Field_AssignedTo")), new ExportColumn(T("Field_DueDate"), ExportKind.Date),
            new ExportColumn(T("Field_Case")), new ExportColumn(T("Field_Client")),
            new ExportColumn(T("Tasks_OverdueColumn")),
        };
        // Exports the rows as currently filtered. Values follow the column order, the due date
        // stays a date for the Date column, and overdue becomes a localized yes or no.
        var rows = Rows.Select(r => new object?[]
        {
            r.Title, r.TypeName, r.PriorityName, r.StatusName, r.AssigneeName,
            r.Task.DueDate, r.CaseNumber, r.ClientName,
            T(r.IsOverdue ? "Common_Yes" : "Common_No"),
        }).ToList();
        // Passes the localized page title, a fixed name, the columns and the rows to the export
        // helper.
        await _export.ExportAsync(T("Nav_Tasks"), "BRINOMEX-tasks", columns, rows);
    });
}
