/*
 * Shows the tasks and documents linked to one record, and lets the user act on them. LoadAsync
 * stores the record's ids and read-only flag, and every availability flag and query reads them
 * afterwards. The flags combine whether a module is available with the user's rights. Tasks are
 * added and edited in an inline TaskEditor that this class creates and closes. Documents, cases
 * and template generation are handed off to their own module pages through the navigator. The ids
 * stay null until LoadAsync runs, so it should come before any command.
 */
using System.Collections.ObjectModel;
using BrinoMex.Core.Clients;
using BrinoMex.Core.Configuration;
using BrinoMex.Core.Documents;
using BrinoMex.Core.Security;
using BrinoMex.Core.Staff;
using BrinoMex.Core.Tasks;
using BrinoMex.App.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace BrinoMex.App.ViewModels.Modules;

/// <summary>
/// The "linked work" sections each record's detail page can offer: the tasks
/// and — for a case or a client — the documents filed against it. Each section's
/// own module and the user's rights decide whether it is shown, so a detail page
/// where that module does not run simply carries no such section.
/// </summary>
public sealed partial class LinkedWorkViewModel : ViewModelBase
{
    private readonly IServiceProvider _services;
    private readonly ITaskService _tasks;
    private readonly IDocumentService _documents;
    private readonly IClientService _clients;
    private readonly ILookupService _lookups;
    private readonly IStaffService _staff;
    private readonly IAuthorizationService _authz;
    private readonly Core.Modules.IModuleService _modules;
    private readonly AppNavigator _navigator;
    private readonly AttachmentLauncher _launcher;
    private readonly LocalizationService _loc;
    /// <summary>
    /// These hold the record whose linked work is shown. Each non-null id becomes a query filter,
    /// and a non-null _staffId also turns the documents section off.
    /// </summary>
    private Guid? _caseId, _clientId, _staffId;
    /// <summary>
    /// When this is true, CanAddTask, CanEditTasks and CanAddDocument are all false, whatever the
    /// user's rights.
    /// </summary>
    private bool _readOnly;

    /// <summary>Creates the ViewModel.</summary>
    public LinkedWorkViewModel(UiContext ui, IServiceProvider services, ITaskService tasks, IDocumentService documents,
        IClientService clients, ILookupService lookups, IStaffService staff, IAuthorizationService authz,
        Core.Modules.IModuleService modules, AppNavigator navigator, AttachmentLauncher launcher,
        LocalizationService localization) : base(ui)
    {
        _services = services; _tasks = tasks; _documents = documents; _clients = clients; _lookups = lookups;
        _staff = staff; _authz = authz; _modules = modules; _navigator = navigator; _launcher = launcher; _loc = localization;
        // Both collections are created once and never replaced, and the loaders clear and refill
        // them, so bindings keep the same instance.
        Tasks = []; Documents = [];
    }

    /// <summary>The task editor on show, if any.</summary>
    [ObservableProperty] private TaskEditorViewModel? _taskEditor;

    /// <summary>
    /// Gets or sets a value that determines whether completed (final-status) tasks should be
    /// included in the displayed task list.
    /// </summary>
    /// <remarks>When this property is set, the task list is automatically updated to reflect the
    /// change. Setting the value to <see langword="true"/> shows completed tasks; setting it to <see
    /// langword="false"/> hides them.</remarks>
    [ObservableProperty] private bool _showCompletedTasks;

    /// <summary>
    /// Flipping the toggle reloads only the task list, using the ids stored by the last LoadAsync.
    /// </summary>
    partial void OnShowCompletedTasksChanged(bool value)
    {
        RunAsync(LoadTasksAsync);
    }

    /// <summary>Gets the record's tasks.</summary>
    public ObservableCollection<TaskRow> Tasks { get; }
    /// <summary>Gets the collection of documents.</summary>
    public ObservableCollection<DocumentRow> Documents { get; }
    /// <summary>Gets a value indicating whether the Tasks are available.</summary>
    public bool TasksAvailable => _modules.IsAvailable("tasks") && _authz.Can("tasks", "view");
    /// <summary>Gets a value indicating whether the Documents are available.</summary>
    /// <remarks>Documents have no staff link, so a record scoped to one staff member never shows them.</remarks>
    public bool DocumentsAvailable => _staffId is null && _modules.IsAvailable("documents")
                                      && _authz.Can("documents", "view");

    /// <summary>Gets a value indicating whether add tasks is available.</summary>
    public bool CanAddTask => TasksAvailable && !_readOnly && _authz.Can("tasks", "create");
    /// <summary>Gets a value indicating whether edit tasks is available.</summary>
    public bool CanEditTasks => TasksAvailable && !_readOnly && _authz.Can("tasks", "edit");
    /// <summary>Gets a value indicating whether add document is available.</summary>
    public bool CanAddDocument => DocumentsAvailable && !_readOnly && _authz.Can("documents", "create");
    /// <summary>Gets a value indicating whether we can generate.</summary>
    public bool CanGenerate => CanAddDocument && _modules.IsAvailable("templates") && _authz.Can("templates", "view");

    /// <summary>
    /// Gets a value indicating whether the case page can be opened from a task — it cannot from its own.
    /// </summary>
    public bool CanOpenCase => _caseId is null && _modules.IsAvailable("cases") && _authz.Can("cases", "view");

    /// <summary>Loads the sections for a record.</summary>
    public Task LoadAsync(Guid? caseId, Guid? clientId, Guid? staffId, bool readOnly)
    {
        // The ids are stored before the notifications go out, because every flag below reads them.
        _caseId = caseId; _clientId = clientId; _staffId = staffId; _readOnly = readOnly;
        // The flags are computed properties rather than observable fields, so each one's change is
        // raised by name whenever the record changes.
        foreach (var p in new[] { nameof(TasksAvailable), nameof(DocumentsAvailable), nameof(CanAddTask), nameof(CanEditTasks),
            nameof(CanAddDocument), nameof(CanGenerate), nameof(CanOpenCase) })
            OnPropertyChanged(p);
        return RunAsync(async () =>
        {
            // The task list loads first and the document list after it, one at a time.
            await LoadTasksAsync();
            await LoadDocumentsAsync();
        });
    }

    private async Task LoadTasksAsync()
    {
        // Clearing comes before the availability check, so a hidden section ends up empty instead
        // of keeping the previous record's rows.
        Tasks.Clear();
        if (!TasksAvailable) return;
        // The staff id filters by assignee, and IncludeFinal follows the completed-tasks toggle.
        var entries = await _tasks.SearchAsync(new TaskQuery
        {
            CaseId = _caseId, ClientId = _clientId, AssigneeId = _staffId, IncludeFinal = ShowCompletedTasks
        });
        // Client names are fetched again on every load, so the rows show current names.
        foreach (var r in await TaskRow.BuildAsync(entries, _lookups, _staff, await _clients.GetNamesAsync(), _loc.IsArabic)) Tasks.Add(r);
    }

    private async Task LoadDocumentsAsync()
    {
        // As with tasks, the list is cleared even when the section is unavailable.
        Documents.Clear();
        if (!DocumentsAvailable) return;
        // There is no staff filter here, because DocumentsAvailable is false whenever _staffId is
        // set.
        var rows = await DocumentRow.BuildAsync(await _documents.SearchAsync(new DocumentQuery { CaseId = _caseId, ClientId = _clientId }),
            _lookups, await _clients.GetNamesAsync(), (k, a) => Text.Format(k, a), _loc.IsArabic);
        foreach (var r in rows) Documents.Add(r);
    }

    private TaskEditorViewModel NewEditor()
    {
        // Each call resolves a new editor and wires its events to this instance, so an editor is
        // never reused between opens.
        var vm = _services.GetRequiredService<TaskEditorViewModel>();
        // Saving closes the editor and then reloads only the task list.
        vm.Saved += async (_, _) => { TaskEditor = null; await RunAsync(LoadTasksAsync); };
        // Cancelling just closes the editor and reloads nothing.
        vm.Cancelled += (_, _) => TaskEditor = null;
        return vm;
    }

    // ---- Commands ------------------------------------------------------------------------

    [RelayCommand]
    private Task AddTaskAsync() => RunAsync(async () =>
    {
        var editor = NewEditor();
        // A new task is prefilled with the current record's case, client and staff ids, with null
        // passed as the third value.
        await editor.LoadNewAsync(_caseId, _clientId, null, _staffId);
        // The editor is assigned only after it has loaded, so the view never binds to an empty
        // editor.
        TaskEditor = editor;
    });

    [RelayCommand]
    private Task EditTaskAsync(TaskRow row) => RunAsync(async () =>
    {
        var editor = NewEditor();
        await editor.LoadEditAsync(row.Task);
        TaskEditor = editor;
    });

    [RelayCommand]
    private Task CompleteTaskAsync(TaskRow row) => RunAsync(async () =>
    {
        // The list is reloaded only when Check accepts the completion result.
        if (Check(await _tasks.CompleteAsync(row.Task.Id))) await LoadTasksAsync();
    });

    [RelayCommand]
    private Task OpenCaseAsync(TaskRow row)
    {
        // A task with no case is skipped without error, so the command completes at once.
        if (row.Task.CaseId is not { } caseId) return Task.CompletedTask;
        return _navigator.OpenAsync<CasesPageViewModel>("cases", p => p.ShowDetailAsync(caseId));
    }

    [RelayCommand]
    private Task OpenDocumentFileAsync(DocumentRow row) => RunAsync(async () =>
    {
        // The file of the document's current version is opened, and a document with no current
        // version does nothing.
        if (row.Document.Current is { } version) await _launcher.OpenAsync(version.File);
    });

    [RelayCommand]
    private Task OpenDocumentAsync(DocumentRow row) =>
        _navigator.OpenAsync<DocumentsPageViewModel>("documents", p => p.ShowDetailAsync(row.Document.Id));

    [RelayCommand]
    private Task AddDocumentAsync() =>
        _navigator.OpenAsync<DocumentsPageViewModel>("documents", p => p.ShowFormAsync(null, _caseId, _clientId));

    /// <summary>
    /// Generation is prepared against the same case and client ids that the record was loaded with.
    /// </summary>
    [RelayCommand]
    private Task GenerateDocumentAsync() =>
        _navigator.OpenAsync<TemplatesPageViewModel>("templates", p => p.PrepareGenerateAsync(_caseId, _clientId));
}
