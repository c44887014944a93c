/*
 * A view model for the add/edit form of a legal document. LoadAsync fills the type, case and
 * client option lists and copies the stored record, or a preset blank one, into the bound fields.
 * It sets the _loading flag while doing so, so the case-change handler stays quiet. SaveAsync
 * builds a fresh LegalDocument from the fields and either creates it, passing the picked file, or
 * updates it. It then asks the host page to show the details. Choosing a case disables the client
 * picker and drops the client link on save, because the case carries its own client.
 */
using System.Collections.ObjectModel;
using System.IO;
using BrinoMex.App.Services;
using BrinoMex.App.ViewModels.Settings;
using BrinoMex.Core.Cases;
using BrinoMex.Core.Clients;
using BrinoMex.Core.CustomFields;
using BrinoMex.Core.Configuration;
using BrinoMex.Core.Documents;
using BrinoMex.Core.Modules;
using BrinoMex.Core.Security;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BrinoMex.App.ViewModels.Modules;

/// <summary>
/// نموذج إضافة/تعديل مستند قانوني.
/// </summary>
public sealed partial class DocumentFormViewModel : ViewModelBase, ISubPage
{
    private readonly DocumentsPageViewModel _host;
    private readonly Guid _id;
    private readonly Guid _caseId;
    private readonly Guid _clientId;
    private readonly IDocumentService _documents;
    private readonly ICaseService _cases;
    private readonly IClientService _clients;
    private readonly ILookupService _lookups;
    private readonly ICustomFieldService _customFields;
    private readonly IAuthorizationService _authz;
    private readonly IModuleService _modules;
    private readonly LocalizationService _localization;
    /// <summary>
    /// Starts as an empty document so FormTitle and the save path have a record before LoadAsync
    /// runs. Afterwards it holds the loaded record, whose Id and custom fields feed SaveAsync.
    /// </summary>
    private LegalDocument _original = new();
    /// <summary>
    /// True only while LoadAsync assigns fields, so OnCaseChanged does not toggle ClientEnabled
    /// mid-load.
    /// </summary>
    private bool _loading;

    public DocumentFormViewModel(
        UiContext ui,
        DocumentsPageViewModel host,
        Guid id,
        Guid caseId,
        Guid clientId,
        IDocumentService documents,
        ICaseService cases,
        IClientService clients,
        ILookupService lookups,
        ICustomFieldService customFields,
        IAuthorizationService authz,
        IModuleService modules,
        LocalizationService localization)
        : base(ui)
    {
        _host = host;
        _id = id;
        _caseId = caseId;
        _clientId = clientId;
        _documents = documents;
        _cases = cases;
        _clients = clients;
        _lookups = lookups;
        _customFields = customFields;
        _authz = authz;
        _modules = modules;
        _localization = localization;
    }

    /// <summary>هل هو سجل جديد؟</summary>
    public bool IsNew => _id == Guid.Empty;

    /// <summary>عنوان النموذج.</summary>
    public string FormTitle => IsNew ? T("Documents_AddTitle") : Text.Format("Documents_EditTitle", _original.Title);

    /// <summary>أنواع المستندات.</summary>
    public ObservableCollection<LookupOption> Types { get; } = new();

    /// <summary>خيارات القضايا (مع خيار «بدون»).</summary>
    public ObservableCollection<CaseChoice> CaseOptions { get; } = new();

    /// <summary>خيارات العملاء (مع خيار «بدون»).</summary>
    public ObservableCollection<CaseChoice> ClientOptions { get; } = new();

    /// <summary>الحقول المخصصة.</summary>
    public CustomFieldsFormViewModel CustomFieldsForm { get; } = new();

    /// <summary>هل قسم الدعاوى متاح.</summary>
    public bool CasesAvailable =>
        _modules.IsAvailable("cases") && _authz.Can("cases", "view");

    // --- الحقول ---
    [ObservableProperty]
    private string _docTitle = "";

    [ObservableProperty]
    private LookupOption? _type;
    [ObservableProperty]
    private CaseChoice? _case;
    [ObservableProperty]
    private CaseChoice? _client;
    [ObservableProperty]
    private DateTime? _date = DateTime.Today;
    [ObservableProperty]
    private string? _description;
    [ObservableProperty]
    private string? _filePath;
    [ObservableProperty]
    private bool _clientEnabled = true;

    /// <summary>اسم الملف المختار.</summary>
    public string? FileName => FilePath is null ? null : Path.GetFileName(FilePath);

    /// <summary>
    /// A real case (non-null Id) disables the client picker; the None choice (null Id) enables it
    /// again.
    /// </summary>
    partial void OnCaseChanged(CaseChoice? value)
    {
        if (!_loading)
        {
            ClientEnabled = value?.Id is null;
        }
    }

    /// <summary>
    /// FileName is computed from FilePath, so its change must be raised by hand.
    /// </summary>
    partial void OnFilePathChanged(string? value) => OnPropertyChanged(nameof(FileName));

    /// <summary>
    /// Inactive items keep their name but get a short disabled suffix, for example "Name (disabled
    /// label)".
    /// </summary>
    private string Label(LookupItem i) => i.IsActive
        ? i.DisplayName(_localization.IsArabic)
        : i.DisplayName(_localization.IsArabic) + " (" + T("Common_DisabledShort") + ")";

    /// <summary>يحمّل البيانات.</summary>
    public async Task LoadAsync()
    {
        if (!IsNew)
        {
            var e = await _documents.GetAsync(_id);
            // A missing record, where GetAsync returns null, aborts loading with a not-found
            // error.
            _original = e?.Document ?? throw new InvalidOperationException(T("Err_NotFound"));
        }
        else
        {
            // Guid.Empty means no preset link, so it maps to null and the None option is selected
            // later.
            _original = new LegalDocument { CaseId = _caseId == Guid.Empty ? null : _caseId, ClientId = _clientId == Guid.Empty ? null : _clientId };
        }
        // FormTitle reads _original, which has only just been replaced.
        OnPropertyChanged(nameof(FormTitle));

        _loading = true;
        Types.Clear();
        // The current TypeId is passed along with the list name. Label marks any inactive entries
        // returned.
        foreach (var o in await _lookups.GetSelectableItemsAsync("DocumentTypes", _original.TypeId))
        {
            Types.Add(new LookupOption(o.Id, Label(o)));
        }

        // خيار «بدون دعوى» ثابت، ثم خيارات الدعاوى إن كان قسمها متاحاً.
        CaseOptions.Clear();
        // None always sits at index 0, which is the fallback choice in the matching step below.
        CaseOptions.Add(new CaseChoice(null, T("Common_None")));
        // Without the cases module or view permission, the list holds only None.
        if (CasesAvailable)
        {
            foreach (var c in await _cases.GetOptionsAsync(_original.CaseId))
            {
                CaseOptions.Add(new CaseChoice(c.Id, c.ToString()));
            }
        }

        ClientOptions.Clear();
        ClientOptions.Add(new CaseChoice(null, T("Common_None")));
        foreach (var c in await _clients.GetOptionsAsync(_original.ClientId))
        {
            ClientOptions.Add(new CaseChoice(c.Id, c.ToString()));
        }

        DocTitle = _original.Title;
        Type = Types.FirstOrDefault(t => t.Id == _original.TypeId);
        // If the stored Id is absent from the options, the selection falls back to None at index
        // 0.
        Case = CaseOptions.FirstOrDefault(c => c.Id == _original.CaseId) ?? CaseOptions[0];
        Client = ClientOptions.FirstOrDefault(c => c.Id == _original.ClientId) ?? ClientOptions[0];
        // New records always start at today; existing ones show their stored date.
        Date = IsNew ? DateTime.Today : _original.Date;
        Description = _original.Description;
        // Set explicitly here because OnCaseChanged ignored the assignments made while _loading
        // was true.
        ClientEnabled = Case?.Id is null; // القضية ترث العميل
        _loading = false;

        // Loaded after _loading is cleared; it does not touch the case or client fields.
        var definitions = await _customFields.GetDefinitionsAsync("documents", false);
        CustomFieldsForm.Load(definitions, _original.CustomFields,
            _localization.IsArabic, T("Common_DisabledShort"));
    }

    [RelayCommand]
    private void PickFile()
    {
        var f = Dialogs.PickOpenFile(T("Documents_FileFilter"));
        // A cancelled dialog returns null and keeps any earlier file choice.
        if (f is null)
        {
            return;
        }
        FilePath = f;
        // The title is filled from the file only when empty, for example "contract.pdf" gives
        // "contract".
        if (string.IsNullOrWhiteSpace(DocTitle))
        {
            DocTitle = Path.GetFileNameWithoutExtension(f);
        }
    }

    [RelayCommand]
    private Task SaveAsync()
    {
        return RunAsync(async () =>
        {
            // Invalid custom-field input ends the save before anything is built or sent.
            if (HasInvalidInput(CustomFieldsForm.Fields))
            {
                return;
            }
            // When a case is chosen, ClientId is saved as null even if a client is still selected.
            // Without the case list the stored case is kept. A missing date falls back to today.
            var caseId = CasesAvailable ? Case?.Id : _original.CaseId;
            var doc = new LegalDocument
            {
                Id = _original.Id,
                Title = DocTitle,
                TypeId = Type?.Id,
                CaseId = caseId,
                ClientId = caseId is not null ? null : Client?.Id,
                Date = Date ?? DateTime.Today,
                Description = Description,
                CustomFields = CustomFieldsForm.Collect(_original.CustomFields),
            };

            if (IsNew)
            {
                // With no file picked, an empty path is passed. The file path is only passed when
                // creating.
                var created = await _documents.CreateAsync(doc, FilePath ?? "");
                if (Check(created))
                {
                    // Opens the details of the newly created record, using the Id from the result.
                    await _host.ShowDetailAsync(created.Value!.Id);
                }
            }
            else
            {
                var u = await _documents.UpdateAsync(doc);
                if (Check(u))
                {
                    await _host.ShowDetailAsync(_id);
                }
            }
        });
    }

    /// <summary>
    /// Cancel returns a new record to the list and an existing one to its details.
    /// </summary>
    [RelayCommand]
    private Task CancelAsync() => IsNew ? _host.ShowListAsync() : _host.ShowDetailAsync(_id);
}
