/*
 * Runs the templates page: it lists templates filtered by search text and the archive switch,
 * hosts an inline editor for adding and editing, and hosts an inline panel that generates a
 * document from a template. The `_editing` field decides whether saving creates or updates a
 * template. A non-null `Generating` means the generate panel is open, and opening either the
 * editor or the generate panel closes the other. `PrepareGenerateAsync` stores a case or client,
 * `StartGenerateAsync` later uses it to preselect the target, and a successful generation clears
 * it. `LoadAsync` must run first, because it fills `Targets`, which `StartGenerateAsync` reads.
 */
using System.Collections.ObjectModel;
using System.Windows;
using BrinoMex.App.Services;
using BrinoMex.App.Views.Dialogs;
using BrinoMex.Core.Cases;
using BrinoMex.Core.Clients;
using BrinoMex.Core.Common;
using BrinoMex.Core.Configuration;
using BrinoMex.Core.Modules;
using BrinoMex.Core.Templates;
using BrinoMex.Core.Security;
using BrinoMex.App.ViewModels.Settings;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BrinoMex.App.ViewModels.Modules;

/// <summary>قوالب التوكيلات والمذكرات والمستندات القابلة للتوليد.</summary>
public sealed partial class TemplatesPageViewModel : ViewModelBase, IPageViewModel
{
    private readonly ITemplateService _templates;
    private readonly ICaseService _cases;
    private readonly IClientService _clients;
    private readonly ILookupService _lookups;
    private readonly IAuthorizationService _authz;
    private readonly IModuleService _modules;
    private readonly AttachmentLauncher _launcher;
    private readonly AppNavigator _navigator;
    private readonly LocalizationService _localization;

    public TemplatesPageViewModel(UiContext ui, ITemplateService templates, ICaseService cases,
        IClientService clients, ILookupService lookups, IAuthorizationService authz,
        IModuleService modules, AttachmentLauncher launcher, AppNavigator navigator, LocalizationService localization) : base(ui)
    {
        _templates = templates;
        _cases = cases;
        _clients = clients;
        _lookups = lookups;
        _authz = authz;
        _modules = modules;
        _launcher = launcher;
        _navigator = navigator;
        _localization = localization;
    }

    public string Title => T("Nav_Templates");

    /// <summary>
    /// ReloadAsync rebuilds `Rows`, LoadAsync rebuilds `Variables`, and LoadTypesAsync rebuilds
    /// `Types` each time the editor opens.
    /// </summary>
    public ObservableCollection<TemplateRow> Rows { get; } = new();
    public ObservableCollection<VariableRow> Variables { get; } = new();
    public ObservableCollection<LookupOption> Types { get; } = new();

    /// <summary>
    /// Each change to `Search` or `IncludeArchived` reloads the list through the partial handlers
    /// at the end of the class; `Count` is set to `Rows.Count` after every reload.
    /// </summary>
    [ObservableProperty] private string _search = "";
    [ObservableProperty] private bool _includeArchived;
    [ObservableProperty] private int _count;

    // ---- محرّر الإضافة والتعديل داخل الصفحة
    private DocumentTemplate? _editing;

    /// <summary>
    /// The editor fields below are reset by AddAsync and EditTemplateAsync; `_editing` above is
    /// null while adding and holds the edited template while editing.
    /// </summary>
    [ObservableProperty] private bool _isEditorOpen;
    [ObservableProperty] private string _editorTitle = "";
    [ObservableProperty] private string _name = "";
    [ObservableProperty] private LookupOption? _type;
    [ObservableProperty] private string? _description;
    /// <summary>
    /// NewFile holds a path picked in this session; CurrentFile only shows the existing file's
    /// name. SaveAsync passes an empty string on create and null on update when nothing was picked.
    /// </summary>
    [ObservableProperty] private string? _newFile;
    [ObservableProperty] private string? _currentFile;

    /// <summary>
    /// Case or client handed in by PrepareGenerateAsync; they stay set until a generation succeeds.
    /// </summary>
    private Guid? _pendingCase;
    private Guid? _pendingClient;

    /// <summary>
    /// The template being generated; non-null keeps the generate panel open.
    /// </summary>
    [ObservableProperty] private TemplateRow? _generating;
    [ObservableProperty] private GenerateTargetOption? _target;
    [ObservableProperty] private CaseChoice? _generateCase;
    [ObservableProperty] private CaseChoice? _generateClient;
    [ObservableProperty] private string? _documentTitle;
    /// <summary>
    /// Starts true because Targets lists Case first whenever cases are available; OnTargetChanged
    /// keeps it in step with `Target`.
    /// </summary>
    [ObservableProperty] private bool _isCaseTarget = true;
    [ObservableProperty] private string? _generateHint;

    /// <summary>
    /// Every permission flag is recomputed on each read, so nothing is cached.
    /// </summary>
    public bool CanCreate => _authz.Can("templates", "create");
    public bool CanEditTemplates => _authz.Can("templates", "edit");
    public bool CanArchiveTemplates => _authz.Can("templates", "delete");
    /// <summary>
    /// Generating needs both the documents module and create permission on documents.
    /// </summary>
    public bool CanGenerate => _modules.IsAvailable("documents") && _authz.Can("documents", "create");
    public bool CasesAvailable => _modules.IsAvailable("cases") && _authz.Can("cases", "view");
    public bool CanOpenDocuments => _modules.IsAvailable("documents") && _authz.Can("documents", "view");

    public ObservableCollection<GenerateTargetOption> Targets { get; } = new();
    public ObservableCollection<CaseChoice> CaseOptions { get; } = new();
    public ObservableCollection<CaseChoice> ClientOptions { get; } = new();

    /// <summary>
    /// Order matters: Variables and Targets are filled before the list reloads, and Targets must
    /// never be empty because StartGenerateAsync calls First on it.
    /// </summary>
    public Task LoadAsync() => RunAsync(async () =>
    {
        Variables.Clear();
        foreach (var variable in TemplateVariables.All)
        {
            // The group label key is the group name with a "VarGroup_" prefix, so group "Case"
            // becomes key "VarGroup_Case".
            Variables.Add(new VariableRow(variable.Placeholder, T(variable.LabelKey), T("VarGroup_" + variable.Group)));
        }

        Targets.Clear();
        // Client is always added, and Case comes first only when cases are available; with cases
        // unavailable, Targets holds just Client.
        if (CasesAvailable)
        {
            Targets.Add(new GenerateTargetOption(GenerateTarget.Case, T("Templates_ForCase")));
        }
        Targets.Add(new GenerateTargetOption(GenerateTarget.Client, T("Templates_ForClient")));
        await ReloadAsync();
    });

    private async Task ReloadAsync()
    {
        var isLatest = BeginReload();
        var arabic = _localization.IsArabic;
        // Types are keyed by Id so each row's type name is one lookup; ToDictionary throws if two
        // items share an Id.
        var types = (await _lookups.GetItemsAsync("DocumentTypes", true))
            .ToDictionary(item => item.Id, item => item);

        var found = await _templates.SearchAsync(Search, IncludeArchived);
        if (!isLatest())
        {
            return;
        }
        Rows.Clear();
        foreach (var template in found)
        {
            // A template with no TypeId, or with an id missing from the lookup, gets an empty type
            // name.
            var typeName = template.TypeId is { } typeId && types.TryGetValue(typeId, out var type)
                ? type.DisplayName(arabic)
                : "";
            Rows.Add(new TemplateRow(template, typeName));
        }
        Count = Rows.Count;
    }

    public Task PrepareGenerateAsync(Guid? caseId, Guid? clientId) => RunAsync(async () =>
    {
        // Only stores the ids and a hint; the panel opens later, when the user picks a template
        // and StartGenerateAsync runs.
        _pendingCase = caseId;
        _pendingClient = clientId;
        // The hint reads `Rows.Count` at call time, so the list should already be loaded.
        GenerateHint = Rows.Count == 0 ? T("Templates_NoneYet") : T("Templates_ChooseTemplate");
        await Task.CompletedTask;
    });

    //====================================================================
    // محرّر الإضافة والتعديل المدمج في الصفحة
    //====================================================================

    private async Task LoadTypesAsync(Guid? current)
    {
        Types.Clear();
        // Passing the current type id lets the selectable list carry an item the template already
        // uses; inactive items get a short disabled suffix.
        foreach (var item in await _lookups.GetSelectableItemsAsync("DocumentTypes", current))
        {
            Types.Add(new LookupOption(item.Id, item.IsActive
                ? item.DisplayName(_localization.IsArabic)
                : item.DisplayName(_localization.IsArabic) + " (" + T("Common_DisabledShort") + ")"));
        }
    }

    [RelayCommand]
    private Task AddAsync() => RunAsync(async () =>
    {
        // Closing the generate panel keeps only one panel open at a time.
        Generating = null;
        _editing = null;
        await LoadTypesAsync(null);
        EditorTitle = T("Templates_AddTitle");
        Name = "";
        Type = null;
        Description = null;
        NewFile = null;
        CurrentFile = null;
        IsEditorOpen = true;
    });

    [RelayCommand]
    private Task EditTemplateAsync(TemplateRow? row) => RunAsync(async () =>
    {
        if (row is null)
        {
            return;
        }
        Generating = null;
        _editing = row.Template;
        await LoadTypesAsync(row.Template.TypeId);
        EditorTitle = Text.Format("Templates_EditTitle", row.Name);
        Name = row.Name;
        // Type is matched by Id in the freshly loaded Types; it stays null when no item matches.
        Type = Types.FirstOrDefault(t => t.Id == row.Template.TypeId);
        Description = row.Description;
        NewFile = null;
        CurrentFile = row.FileName;
        IsEditorOpen = true;
    });

    [RelayCommand]
    private void PickFile()
    {
        var path = Dialogs.PickOpenFile(T("Templates_FileFilter"));
        // Cancelling the dialog keeps any previously picked file.
        if (path is not null)
        {
            NewFile = path;
        }
    }

    [RelayCommand]
    private Task SaveAsync() => RunAsync(async () =>
    {
        // A new template gets Guid.Empty. CustomFields are copied from the edited template so an
        // update keeps them, while a new template starts with none.
        var template = new DocumentTemplate
        {
            Id = _editing?.Id ?? Guid.Empty,
            Name = Name,
            TypeId = Type?.Id,
            Description = Description,
            CustomFields = _editing?.CustomFields ?? []
        };

        Guid savedId;
        if (_editing is null)
        {
            var result = await _templates.CreateAsync(template, NewFile ?? "");
            if (!Check(result))
            {
                return;
            }
            // The new id comes from the service result; an update keeps the edited template's id.
            savedId = result.Value!.Id;
        }
        else
        {
            var result = await _templates.UpdateAsync(template, NewFile);
            if (!Check(result))
            {
                return;
            }
            savedId = template.Id;
        }

        // The editor closes and the list reloads before placeholders are checked, so the list
        // already shows the saved template.
        IsEditorOpen = false;
        await ReloadAsync();
        var unknown = await _templates.GetUnknownPlaceholdersAsync(savedId);
        // نجاحُ الحفظ يؤكَّد بتحديث القائمة — لا بنافذة إضافية.
        SuccessMessage = unknown.Count == 0 ? T("Common_Saved") : null;
        // Unknown placeholders replace the success message with a dialog. Each one is wrapped in
        // double braces and joined with an Arabic comma, so ["a","b"] becomes "{{a}}، {{b}}".
        if (unknown.Count > 0)
        {
            Dialogs.Info(T("Templates_UnknownTitle"),
                Text.Format("Templates_UnknownMessage", string.Join("، ", unknown.Select(u => "{{" + u + "}}"))));
        }
    });

    [RelayCommand]
    private void CancelEditor()
    {
        // The entered values stay in the fields until the next AddAsync or EditTemplateAsync
        // resets them.
        IsEditorOpen = false;
        ErrorMessage = null;
    }

    [RelayCommand]
    private Task ArchiveTemplateAsync(TemplateRow? row) => RunAsync(async () =>
    {
        // This command toggles: an archived row is restored with no prompt, and an active row
        // needs a reason first.
        if (row!.IsArchived)
        {
            var restored = await _templates.RestoreAsync(row.Template.Id);
            if (Check(restored))
            {
                await ReloadAsync();
            }
            return;
        }

        var values = Dialogs.Prompt(T("Archive_Title"), Text.Format("Archive_Confirm", row.Name),
            [new PromptField(T("Archive_Reason"), PromptFieldKind.Multiline, false)], T("Common_Archive"));
        // Prompt returns null when dismissed; otherwise values[0] is the single reason field.
        if (values is null)
        {
            return;
        }
        if (Check(await _templates.ArchiveAsync(row.Template.Id, values[0])))
        {
            await ReloadAsync();
        }
    });

    [RelayCommand]
    private Task DeleteTemplateAsync(TemplateRow? row) => RunAsync(async () =>
    {
        // Deletion acts only on archived rows; an active row returns without a message.
        if (!row!.IsArchived)
        {
            return;
        }
        if (!Dialogs.Confirm(T("Templates_DeleteTitle"),
                Text.Format("Templates_DeleteConfirm", row.Name), T("Templates_DeleteButton"), destructive: true))
        {
            return;
        }
        var result = await _templates.DeleteAsync(row.Template.Id);
        if (!Check(result))
        {
            return;
        }
        await ReloadAsync();
        SuccessMessage = T("Templates_Deleted");
    });

    [RelayCommand]
    private Task OpenTemplateAsync(TemplateRow? row) => RunAsync(() =>
        _launcher.OpenAsync(row!.Template.File));

    [RelayCommand]
    private Task SaveTemplateCopyAsync(TemplateRow? row) => RunAsync(() =>
        _launcher.SaveCopyAsync(row!.Template.File));

    [RelayCommand]
    private void CopyPlaceholder(VariableRow? row)
    {
        try
        {
            // Clipboard.SetText throws ExternalException when another process holds the clipboard,
            // so the error is shown instead of escaping the command.
            Clipboard.SetText(row!.Placeholder);
            SuccessMessage = Text.Format("Templates_Copied", row.Placeholder);
        }
        catch (System.Runtime.InteropServices.ExternalException)
        {
            ErrorMessage = T("Err_ClipboardBusy");
        }
    }

    [RelayCommand]
    private Task StartGenerateAsync(TemplateRow? row) => RunAsync(async () =>
    {
        // Closing the editor keeps only one panel open at a time.
        IsEditorOpen = false;
        CaseOptions.Clear();
        // Without cases available, CaseOptions stays empty.
        if (CasesAvailable)
        {
            foreach (var option in await _cases.GetOptionsAsync())
            {
                CaseOptions.Add(new CaseChoice(option.Id, option.ToString()));
            }
        }
        ClientOptions.Clear();
        foreach (var option in await _clients.GetOptionsAsync())
        {
            ClientOptions.Add(new CaseChoice(option.Id, option.ToString()));
        }
        // Client is chosen only when a client was given without a case. Prepare(null, c) selects
        // Client; Prepare(a, c) selects Targets.First(), which is Case when cases are available.
        var pendingClient = _pendingClient is not null && _pendingCase is null;
        Target = pendingClient
            ? Targets.First(t => t.Target == GenerateTarget.Client)
            : Targets.First();
        // A null pending id matches no option, because comparing a Guid with a null Guid? is
        // false, so nothing is preselected.
        GenerateCase = CaseOptions.FirstOrDefault(c => c.Id == _pendingCase);
        GenerateClient = ClientOptions.FirstOrDefault(c => c.Id == _pendingClient);
        DocumentTitle = null;
        // Generating is set last, so the panel opens only after its lists and selections are
        // ready.
        Generating = row;
    });

    [RelayCommand]
    private void CancelGenerate()
    {
        Generating = null;
        ErrorMessage = null;
    }

    [RelayCommand]
    private Task GenerateAsync() => RunAsync(async () =>
    {
        if (Generating is null)
        {
            return;
        }
        // Only the selected target's id is sent and the other is null; a null Target falls to the
        // client path.
        var toCase = Target?.Target == GenerateTarget.Case;
        Guid? caseId = toCase ? GenerateCase?.Id : null;
        Guid? clientId = toCase ? null : GenerateClient?.Id;
        if (caseId is null && clientId is null)
        {
            ErrorMessage = T(toCase ? "Err_CaseRequired" : "Err_ClientRequired");
            return;
        }

        var result = await _templates.GenerateAsync(Generating.Template.Id, caseId, clientId, DocumentTitle);
        if (!Check(result))
        {
            return;
        }
        var document = result.Value!.Document;
        Generating = null;
        // Clearing the pending ids stops a later generation from reusing this preselection.
        _pendingCase = _pendingClient = null;
        GenerateHint = null;
        var unknown = result.Value.UnknownPlaceholders;
        SuccessMessage = Text.Format("Templates_Generated", document.Title);
        if (unknown.Count > 0)
        {
            Dialogs.Info(T("Templates_UnknownTitle"),
                Text.Format("Templates_GeneratedUnknown", string.Join("، ", unknown.Select(u => "{{" + u + "}}"))));
        }
        // The file opens only when the new document has a current version.
        if (document.Current is { } version)
        {
            await _launcher.OpenAsync(version.File);
        }
    });

    [RelayCommand]
    private Task OpenDocumentsAsync() => _navigator.OpenAsync<DocumentsPageViewModel>("documents", p => p.ShowListAsync());

    /// <summary>
    /// The discard starts each reload without awaiting it, so every change to the search text
    /// triggers its own reload.
    /// </summary>
    partial void OnSearchChanged(string value) => _ = RunAsync(ReloadAsync);
    partial void OnIncludeArchivedChanged(bool value) => _ = RunAsync(ReloadAsync);
    partial void OnTargetChanged(GenerateTargetOption? value) => IsCaseTarget = value?.Target == GenerateTarget.Case;
}
