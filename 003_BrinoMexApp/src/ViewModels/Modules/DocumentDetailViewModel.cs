/*
 * Loads one document by its id into display collections (details, custom fields, versions newest
 * first, audit entries) and offers commands to open, export, upload, archive, restore and navigate
 * to linked records. LoadAsync is the single refresh path, and every mutating command calls it
 * again once Check accepts the service result, so Record, the collections and the permission flags
 * stay in step. The permission properties are computed from Record, so LoadAsync raises their
 * change notifications by name. Back and Edit pass control to the host page, which switches
 * between list, form and detail views.
 */
using System.Collections.ObjectModel;
using System.IO;
using BrinoMex.App.Services;
using BrinoMex.App.Views.Dialogs;
using BrinoMex.Core.Audit;
using BrinoMex.Core.Cases;
using BrinoMex.Core.Clients;
using BrinoMex.Core.Configuration;
using BrinoMex.Core.CustomFields;
using BrinoMex.Core.Documents;
using BrinoMex.Core.Modules;
using BrinoMex.Core.Security;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BrinoMex.App.ViewModels.Modules;

/// <summary>Document detail: the current document, its version history, change log
/// and archive triage.</summary>
public sealed partial class DocumentDetailViewModel : ViewModelBase, ISubPage
{
    /// <summary>
    /// The documents page that owns this sub-page; Back and Edit hand control to it.
    /// </summary>
    private readonly DocumentsPageViewModel host;
    /// <summary>
    /// Identifies the document for every load, export, upload, archive and restore call.
    /// </summary>
    private readonly Guid id;
    private readonly IDocumentService documents;
    private readonly IClientService clients;
    private readonly ILookupService lookups;
    private readonly ICustomFieldService customFields;
    private readonly IAuditService audit;
    private readonly IAuthorizationService authz;
    private readonly IModuleService modules;
    private readonly AttachmentLauncher launcher;
    private readonly AppNavigator navigator;
    private readonly LocalizationService localization;

    public DocumentDetailViewModel(
        UiContext ui, DocumentsPageViewModel host, Guid id, IDocumentService documents,
        IClientService clients, ILookupService lookups, ICustomFieldService customFields,
        IAuditService audit, IAuthorizationService authz, IModuleService modules,
        AttachmentLauncher launcher, AppNavigator navigator, LocalizationService localization) : base(ui)
    {
        this.host = host;
        this.id = id;
        this.documents = documents;
        this.clients = clients;
        this.lookups = lookups;
        this.customFields = customFields;
        this.audit = audit;
        this.authz = authz;
        this.modules = modules;
        this.launcher = launcher;
        this.navigator = navigator;
        this.localization = localization;
    }

    public ObservableCollection<DetailField> Fields { get; } = [];
    public ObservableCollection<DetailField> CustomValues { get; } = [];
    public ObservableCollection<VersionRow> Versions { get; } = [];
    public ObservableCollection<HistoryRow> ChangeLog { get; } = [];

    /// <summary>
    /// Null until LoadAsync finishes, which makes every Can flag below false before the first load.
    /// </summary>
    [ObservableProperty] private LegalDocument? _record;
    [ObservableProperty] private string _title = "";
    [ObservableProperty] private string? _archiveInfo;

    /// <summary>
    /// Record?.IsArchived == false is false when Record is null, so nothing is enabled before
    /// loading, and an archived document can only be restored, never edited or archived again.
    /// </summary>
    public bool CanEdit => authz.Can("documents", "edit") && Record?.IsArchived == false;
    public bool CanArchive => authz.Can("documents", "delete") && Record?.IsArchived == false;
    public bool CanRestore => authz.Can("documents", "delete") && Record?.IsArchived == true;

    /// <summary>The linked case, openable from here but never contained by a document.</summary>
    public bool CanOpenCase => Record?.CaseId != null && modules.IsAvailable("cases") && authz.Can("cases", "view");

    /// <summary>The linked client, shown only when the Clients module is active.</summary>
    public bool CanOpenClient => Record?.ClientId != null && modules.IsAvailable("clients") && authz.Can("clients", "view");

    public async Task LoadAsync()
    {
        // A missing document throws instead of showing an empty page.
        var entry = await documents.GetAsync(id) ?? throw new InvalidOperationException(T("Err_NotFound"));
        var document = entry.Document;
        var arabic = localization.IsArabic;

        Record = document;
        Title = document.Title;
        // The type lookup runs only when TypeId has a value; otherwise the type row gets a null
        // value.
        var type = document.TypeId is { } typeId ? await lookups.GetItemAsync("DocumentTypes", typeId) : null;
        var names = await clients.GetNamesAsync();

        // Only entries whose HasValue is true reach Fill, and the array order is the display
        // order.
        DetailFields.Fill(Fields, new DetailField[]
        {
            new DetailField(T("Field_Title"), document.Title),
            new DetailField(T("Field_DocumentType"), type?.DisplayName(arabic)),
            new DetailField(T("Field_DocumentDate"), document.Date.ToString("dd/MM/yyyy")),
            new DetailField(T("Field_Case"), entry.Case is { } k ? $"{k.Number} — {k.Subject}" : null),
            new DetailField(T("Field_Client"), document.ClientId is { } c ? names.GetValueOrDefault(c) : null),
            new DetailField(T("Field_FileName"), document.Current?.File.OriginalName),
            new DetailField(T("Field_Description"), document.Description),
        }.Where(f => f.HasValue));
        DetailFields.Fill(CustomValues, await DetailFields.CustomAsync(customFields, "documents", document.CustomFields, arabic));

        // A null Current gives a null number, and an int compared with null is always false, so no
        // row is flagged; with versions 1, 2, 3 and current 2, rows appear as 3, 2, 1 with only 2
        // flagged.
        var currentNumber = document.Current?.Number;
        Versions.Clear();
        foreach (var version in document.Versions.OrderByDescending(v => v.Number))
        {
            Versions.Add(new VersionRow(version, version.Number == currentNumber));
        }

        ChangeLog.Clear();
        // Audit entries are fetched by the string form of the document id.
        foreach (var entry2 in await audit.ForEntityAsync(document.Id.ToString()))
        {
            ChangeLog.Add(new HistoryRow(
                entry2.Timestamp.ToString("dd/MM/yyyy HH:mm"), entry2.Username, entry2.Details));
        }

        // Stays null for active documents; a missing reason shows as a dash.
        ArchiveInfo = document.IsArchived
            ? Text.Format("Archive_Info", DetailFields.Date(document.ArchivedAt), document.ArchiveReason ?? "—")
            : null;

        // The Can properties have no backing fields, so bindings only see new values through these
        // explicit notifications after Record changes.
        foreach (var name in new[] { nameof(CanEdit), nameof(CanArchive), nameof(CanRestore),
                     nameof(CanOpenCase), nameof(CanOpenClient) })
        {
            OnPropertyChanged(name);
        }
    }

    [RelayCommand]
    private Task BackAsync() => host.ShowListAsync();

    [RelayCommand]
    private Task EditAsync() => host.ShowFormAsync(id);

    [RelayCommand]
    private Task OpenCurrentAsync() => RunAsync(async () =>
    {
        // Does nothing when the document has no current version.
        if (Record?.Current is { } current)
        {
            await launcher.OpenAsync(current.File);
        }
    });

    [RelayCommand]
    private Task OpenVersionAsync(VersionRow row) => RunAsync(() => launcher.OpenAsync(row.Version.File));

    [RelayCommand]
    private Task SaveVersionCopyAsync(VersionRow row) => RunAsync(async () =>
    {
        // The filter is built from the row's extension, so "contract.pdf" gives "*.pdf|*.pdf" and
        // suggests the original name.
        var extension = Path.GetExtension(row.FileName);
        var destination = Dialogs.PickSaveFile($"*{extension}|*{extension}", row.FileName);
        // A cancelled save dialog ends the command without exporting.
        if (destination is null)
        {
            return;
        }
        // The version is chosen by its number and written to the picked path.
        var result = await documents.ExportVersionAsync(id, row.Number, destination);
        if (Check(result))
        {
            SuccessMessage = T("Documents_CopySaved");
        }
    });

    [RelayCommand]
    private Task AddVersionAsync() => RunAsync(async () =>
    {
        var picked = Dialogs.PickOpenFile(T("Documents_FileFilter"));
        if (picked is null)
        {
            return;
        }
        // Prompt returns null when cancelled; otherwise its first answer is the note.
        var answers = Dialogs.Prompt(
            T("Documents_NewVersionTitle"),
            Text.Format("Documents_NewVersionMessage", Path.GetFileName(picked)),
            [new PromptField(T("Documents_VersionNote"), PromptFieldKind.Multiline)],
            T("Documents_Upload"));
        if (answers is null)
        {
            return;
        }
        // On success the page reloads so the version list and change log include the upload.
        var result = await documents.AddVersionAsync(id, picked, answers[0]);
        if (Check(result))
        {
            await LoadAsync();
        }
    });

    [RelayCommand]
    private Task ArchiveAsync() => RunAsync(async () =>
    {
        // The archive reason is collected first, and cancelling the prompt leaves the document
        // untouched.
        var answers = Dialogs.Prompt(
            T("Archive_Title"),
            Text.Format("Archive_Confirm", Title),
            [new PromptField(T("Archive_Reason"), PromptFieldKind.Multiline)],
            T("Common_Archive"));
        if (answers is null)
        {
            return;
        }
        // Reloading afterwards fills ArchiveInfo and flips the flags so only Restore remains.
        var result = await documents.ArchiveAsync(id, answers[0]);
        if (Check(result))
        {
            await LoadAsync();
        }
    });

    [RelayCommand]
    private Task RestoreAsync() => RunAsync(async () =>
    {
        // Restore runs without a confirmation prompt, then reloads like the other actions.
        var result = await documents.RestoreAsync(id);
        if (Check(result))
        {
            await LoadAsync();
        }
    });

    [RelayCommand]
    private Task OpenCaseAsync() => Record?.CaseId is { } cid
        ? navigator.OpenAsync<CasesPageViewModel>("cases", p => p.ShowDetailAsync(cid)) : Task.CompletedTask;

    [RelayCommand]
    private Task OpenClientAsync() => Record?.ClientId is { } cid
        ? navigator.OpenAsync<ClientsPageViewModel>("clients", p => p.ShowDetailAsync(cid)) : Task.CompletedTask;
}
