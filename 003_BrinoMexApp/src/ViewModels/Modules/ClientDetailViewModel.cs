/*
 * Backs the client card. LoadAsync fetches one client by the captured id, fills the detail and
 * custom field lists, then loads powers of attorney, cases, linked work and finances in that
 * order. It finally raises change notices for the permission flags that depend on the loaded
 * record. The card and its power-of-attorney editor share this instance, so the Poa* properties
 * are the form state: AddPoaAsync resets them, EditPoaAsync fills them, and SavePoaAsync reads
 * them back. Archive, restore and save reload only when the service result passes Check.
 */
using System.Collections.ObjectModel;
using BrinoMex.App.Services;
using BrinoMex.App.ViewModels.Settings;
using BrinoMex.App.Views;
using BrinoMex.App.Views.Dialogs;
using BrinoMex.Core.Clients;
using BrinoMex.Core.Cases;
using BrinoMex.Core.Configuration;
using BrinoMex.Core.Modules;
using BrinoMex.Core.Security;
using BrinoMex.Core.CustomFields;
using BrinoMex.Core.Files;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace BrinoMex.App.ViewModels.Modules;

public sealed partial class ClientDetailViewModel(UiContext ui, ClientsPageViewModel host, Guid id, IClientService clients,
    ILookupService lookups, ICustomFieldService customFields, IAuthorizationService authz,
    ISensitiveDataPolicy sensitive, IPrintService print, AttachmentLauncher launcher, LocalizationService localization,
    ICaseService cases, IModuleService modules, AppNavigator navigator, IServiceProvider services) : ViewModelBase(ui), ISubPage
{
    /// <summary>
    /// Both child view models come from the service provider, not the constructor list, and stay
    /// empty until LoadAsync passes them the client id and archive state.
    /// </summary>
    public LinkedWorkViewModel Work { get; } = services.GetRequiredService<LinkedWorkViewModel>();
    public FinanceSummaryViewModel Finance { get; } = services.GetRequiredService<FinanceSummaryViewModel>();
    [ObservableProperty] private Client? _record;
    [ObservableProperty] private string _title = "";
    [ObservableProperty] private string? _archiveInfo;
    [ObservableProperty] private bool _showArchivedPoas;

    public ObservableCollection<CaseLink> Cases { get; } = [];

    /// <summary>
    /// Both the module switch and the view permission must hold; when false, LoadCasesAsync leaves
    /// Cases empty.
    /// </summary>
    public bool CasesAvailable => modules.IsAvailable("cases") && authz.Can("cases", "view");
    /// <summary>
    /// Record?.IsArchived == false is false while Record is null, so no case can be added before
    /// the first load or for an archived client.
    /// </summary>
    public bool CanAddCase => CasesAvailable && authz.Can("cases", "create")
        && Record?.IsArchived == false;

    private async Task LoadCasesAsync()
    {
        // Cleared before the availability check, so losing access also empties a list from an
        // earlier load.
        Cases.Clear();
        if (!CasesAvailable) return;
        // One read for the statuses, not one per case: a client with thirty cases is
        // not thirty visits to the lookup table.
        var statuses = (await lookups.GetItemsAsync("CaseStatuses"))
            .ToDictionary(s => s.Id);
        // Archived cases are listed too; each keeps its IsArchived flag in the CaseLink.
        var found = await cases.SearchAsync(new CaseQuery { ClientId = id, IncludeArchived = true });
        // A case whose status is missing from the active-only dictionary gets an empty status name
        // and a null color, because s is null after a failed TryGetValue.
        foreach (var c in found)
            Cases.Add(new CaseLink(c.Id, c.Number, c.Subject,
                statuses.TryGetValue(c.StatusId ?? Guid.Empty, out var s) ? s.DisplayName(localization.IsArabic) : "",
                s?.Color, c.IsArchived));
    }

    /// <summary>Opens the case's detail page on the Cases page.</summary>
    [RelayCommand]
    private Task OpenCaseAsync(CaseLink link) => navigator.OpenAsync<CasesPageViewModel>("cases", p => p.ShowDetailAsync(link.Id));

    /// <summary>Start a case for this client, with the client already filled in.</summary>
    [RelayCommand]
    private Task AddCaseAsync() => navigator.OpenAsync<CasesPageViewModel>("cases", p => p.ShowFormAsync(null, clientId: id));

    public ObservableCollection<DetailField> Fields { get; } = [];
    public ObservableCollection<DetailField> CustomValues { get; } = [];
    /// <summary>
    /// Each row holds the full PowerOfAttorney, which SavePoaAsync reads back to keep values the
    /// editor does not touch.
    /// </summary>
    public ObservableCollection<PoaRow> Poas { get; } = [];
    public ObservableCollection<LookupOption> PoaTypes { get; } = [];

    public bool CanEdit => authz.Can("clients", "edit") && Record?.IsArchived == false;
    public bool CanArchive => authz.Can("clients", "delete") && Record?.IsArchived == false;
    /// <summary>
    /// Uses ?? false where the others compare with == false; either way all four flags are false
    /// while Record is null.
    /// </summary>
    public bool CanRestore => authz.Can("clients", "delete") && (Record?.IsArchived ?? false);
    public bool CanArchivePoa => authz.Can("clients", "delete") && Record?.IsArchived == false;

    public async Task LoadAsync()
    {
        // A missing client becomes an exception rather than an empty card; Record stays unset, so
        // the Can* flags stay false.
        var c = await clients.GetAsync(id) ?? throw new InvalidOperationException(T("Err_NotFound"));
        var ar = localization.IsArabic;
        Record = c;
        // The same Title feeds the archive prompt and the print header.
        Title = c.DisplayName(ar) + " · " + c.Number;
        var corporate = c.Type == ClientType.Company;
        // Corporate clients show the commercial registration in the identity row and their
        // representative rows; for others the representative values are null, and every row whose
        // HasValue is false is left out.
        DetailFields.Fill(Fields, new DetailField[]
        {
            new(T("Field_ClientNumber"), c.Number),
            new(T("Field_ClientType"), T("Enum_ClientType_" + c.Type)),
            new(T("Field_NameAr"), c.NameAr),
            new(T("Field_NameEn"), c.NameEn),
            new(corporate ? T("Field_CommercialRegistration") : T("Field_CivilId"), corporate ? c.CommercialRegistration : c.CivilId),
            new(T("Field_Nationality"), c.Nationality),
            new(T("Field_Mobile"), c.Mobile),
            new(T("Field_Phone"), c.Phone),
            new(T("Field_Email"), c.Email),
            new(T("Field_Address"), c.Address),
            new(T("Field_Representative"), corporate ? c.RepresentativeName : null),
            new(T("Field_RepresentativeCapacity"), corporate ? c.RepresentativeCapacity : null),
            new(T("Field_Notes"), c.Notes)
        }.Where(f => f.HasValue));
        // Custom values stored on the client are resolved against the "clients" field set in the
        // current language.
        DetailFields.Fill(CustomValues, await DetailFields.CustomAsync(customFields, "clients", c.CustomFields, ar));
        // Shown only for archived clients; a missing reason appears as a dash.
        ArchiveInfo = c.IsArchived ? Text.Format("Archive_Info",
            DetailFields.Date(c.ArchivedAt), c.ArchiveReason ?? "—") : null;
        // Each load is awaited before the next starts, so the sections fill one after another.
        await LoadPoasAsync();
        await LoadCasesAsync();
        await Work.LoadAsync(null, c.Id, null, c.IsArchived);
        await Finance.LoadAsync(c.Id, null, null, c.IsArchived);
        // The Can* properties are computed, not generated observables, so they are raised by hand
        // once Record has changed.
        OnPropertyChanged(nameof(CasesAvailable));
        OnPropertyChanged(nameof(CanAddCase));
        OnPropertyChanged(nameof(CanEdit));
        OnPropertyChanged(nameof(CanArchive));
        OnPropertyChanged(nameof(CanRestore));
        OnPropertyChanged(nameof(CanArchivePoa));
    }

    private async Task LoadPoasAsync()
    {
        var ar = localization.IsArabic;
        // Only active types are read, so a power whose type is now inactive shows an empty type
        // name.
        var types = await lookups.GetItemsAsync("PoaTypes");
        Poas.Clear();
        // Whether archived powers appear depends on ShowArchivedPoas; toggling it reloads this
        // list.
        foreach (var p in await clients.GetPowersOfAttorneyAsync(id, ShowArchivedPoas))
        {
            // Archived wins over expired, and expired over expiring within 30 days. Example: an
            // archived power that expired last year reads as archived and has neither warning flag
            // set.
            var status = p.IsArchived ? T("Common_Archived") :
                p.IsExpired ? T("Poa_Expired") :
                p.ExpiresWithin(30) ? T("Poa_ExpiringSoon") : T("Poa_Valid");
            Poas.Add(new PoaRow(p, types.FirstOrDefault(t => t.Id == p.TypeId)?.DisplayName(ar) ?? "",
                status, p.IsExpired && !p.IsArchived, p.ExpiresWithin(30) && !p.IsArchived));
        }
    }

    partial void OnShowArchivedPoasChanged(bool value) => RunAsync(LoadPoasAsync);

    [RelayCommand] private Task BackAsync() => host.ShowListAsync();
    [RelayCommand] private Task EditAsync() => host.ShowFormAsync(id: id);

    [RelayCommand]
    private Task ArchiveAsync() => RunAsync(async () =>
    {
        // Archiving is refused while the service reports blockers; each is shown on its own bullet
        // line and no prompt follows.
        var blockers = await clients.GetArchiveBlockersAsync(id);
        if (blockers.Count > 0)
        {
            Dialogs.Error(T("Archive_Title"),
                T("Err_ArchiveBlocked") + Environment.NewLine +
                string.Join(Environment.NewLine, blockers.Select(b => "• " + b)));
            return;
        }
        var input = Dialogs.Prompt(T("Archive_Title"), Text.Format("Archive_Confirm", Title),
            [new PromptField(T("Archive_Reason"), PromptFieldKind.Multiline)], T("Common_Archive"));
        // Null means the prompt was cancelled; otherwise input[0] is the reason from the single
        // multiline field.
        if (input is null) return;
        // Reloading refreshes Record, ArchiveInfo and the Can* flags to the archived state.
        if (Check(await clients.ArchiveAsync(id, input[0]))) await LoadAsync();
    });

    [RelayCommand]
    private Task RestoreAsync() => RunAsync(async () =>
    {
        if (Check(await clients.RestoreAsync(id))) await LoadAsync();
    });

    // ---- Powers of attorney, managed on the client card itself -----------------

    [ObservableProperty] private bool _isPoaEditorOpen;
    /// <summary>
    /// AddPoaAsync sets Guid.Empty here and EditPoaAsync the power's Id; SavePoaAsync passes it on
    /// as the record Id.
    /// </summary>
    [ObservableProperty] private Guid _editingPoaId;
    [ObservableProperty] private string _poaNumber = "";
    [ObservableProperty] private LookupOption? _poaType;
    [ObservableProperty] private DateTime? _poaIssueDate = DateTime.Today;
    [ObservableProperty] private DateTime? _poaExpiryDate;
    [ObservableProperty] private string? _poaAuthority;
    [ObservableProperty] private string? _poaNotes;
    [ObservableProperty] private string? _poaNewFile;
    [ObservableProperty] private string? _poaCurrentFile;
    [ObservableProperty] private bool _poaNumberEditable = true;

    /// <summary>
    /// Any inactive type the lookup returns is labelled with a short disabled suffix; EditPoaAsync
    /// passes the power's own type as current, AddPoaAsync passes null.
    /// </summary>
    private async Task LoadPoaTypesAsync(Guid? current)
    {
        var ar = localization.IsArabic;
        PoaTypes.Clear();
        foreach (var t in await lookups.GetSelectableItemsAsync("PoaTypes", current))
            PoaTypes.Add(new LookupOption(t.Id, t.IsActive ? t.DisplayName(ar) : t.DisplayName(ar) + " (" + T("Common_DisabledShort") + ")"));
    }

    [RelayCommand]
    private Task AddPoaAsync() => RunAsync(async () =>
    {
        // Types load first so the default selection below picks from the fresh list.
        await LoadPoaTypesAsync(null);
        EditingPoaId = Guid.Empty;
        PoaNumber = "";
        PoaNumberEditable = true;
        // Defaults to the first type, or null when none are selectable.
        PoaType = PoaTypes.FirstOrDefault();
        PoaIssueDate = DateTime.Today;
        PoaExpiryDate = null;
        // Both file slots are cleared so a file picked in an earlier session is not sent with the
        // new power.
        PoaAuthority = PoaNotes = PoaNewFile = PoaCurrentFile = null;
        IsPoaEditorOpen = true;
    });

    [RelayCommand]
    private Task EditPoaAsync(PoaRow row) => RunAsync(async () =>
    {
        var p = row.Poa;
        await LoadPoaTypesAsync(p.TypeId);
        EditingPoaId = p.Id;
        PoaNumber = p.Number;
        // Without permission to view sensitive data the number cannot be changed while editing; a
        // new power always has an editable number.
        PoaNumberEditable = sensitive.CanView;
        PoaType = PoaTypes.FirstOrDefault(t => t.Id == p.TypeId);
        PoaIssueDate = p.IssueDate;
        PoaExpiryDate = p.ExpiryDate;
        PoaAuthority = p.IssuingAuthority;
        PoaNotes = p.Notes;
        // Only a newly picked file goes here; the current attachment is shown by name only.
        PoaNewFile = null;
        PoaCurrentFile = p.Attachment?.OriginalName;
        IsPoaEditorOpen = true;
    });

    [RelayCommand]
    private void PickPoaFile()
    {
        // A cancelled picker leaves any earlier choice in place.
        if (Dialogs.PickOpenFile(T("Attachment_Filter")) is { } file) PoaNewFile = file;
    }

    [RelayCommand]
    private void CancelPoa()
    {
        IsPoaEditorOpen = false;
        // Clears the message a failed save may have left, so it does not outlive the editor.
        ErrorMessage = null;
    }

    [RelayCommand]
    private Task SavePoaAsync() => RunAsync(async () =>
    {
        // Stops before any service call when HasInvalidInput reports a problem.
        if (HasInvalidInput()) return;
        // The editor does not show custom fields, so the loaded row's dictionary is copied into
        // the record; a new power has no row and starts with an empty one. A missing issue date
        // falls back to today.
        var existing = Poas.FirstOrDefault(p => p.Poa.Id == EditingPoaId)?.Poa;
        var poa = new PowerOfAttorney
        {
            Id = EditingPoaId,
            ClientId = id,
            Number = PoaNumber,
            TypeId = PoaType?.Id,
            IssueDate = PoaIssueDate ?? DateTime.Today,
            ExpiryDate = PoaExpiryDate,
            IssuingAuthority = PoaAuthority,
            Notes = PoaNotes,
            CustomFields = existing?.CustomFields ?? new Dictionary<string, string>()
        };
        // PoaNewFile is null when no file was picked.
        var result = await clients.SavePowerOfAttorneyAsync(poa, PoaNewFile);
        if (!Check(result)) return;
        // When Check fails the editor stays open with its values, so the user can correct them and
        // save again.
        IsPoaEditorOpen = false;
        await LoadPoasAsync();
    });

    [RelayCommand]
    private Task ArchivePoaAsync(PoaRow row) => RunAsync(async () =>
    {
        var input = Dialogs.Prompt(T("Archive_Title"), Text.Format("Archive_Confirm", row.Number),
            [new PromptField(T("Archive_Reason"), PromptFieldKind.Multiline)], T("Common_Archive"));
        if (input is null) return;
        // Only the power list reloads; the client's own details are unchanged.
        if (Check(await clients.ArchivePowerOfAttorneyAsync(row.Poa.Id, input[0]))) await LoadPoasAsync();
    });

    [RelayCommand]
    private Task OpenAttachmentAsync(PoaRow row) => RunAsync(async () =>
    {
        // Does nothing when the power has no attachment.
        if (row.Poa.Attachment is { } a) await launcher.OpenAsync(a);
    });

    [RelayCommand]
    private void Print()
    {
        var builder = print.NewDocument()
            .Title(T("Print_ClientCard"), Title)
            .Fields(Fields.Select(f => (f.Label, f.Value)));
        // The custom section is printed only when at least one value is present.
        if (CustomValues.Any(v => v.HasValue))
            builder.Section(T("Settings_CustomFields")).Fields(CustomValues.Select(f => (f.Label, f.Value)));
        // Archived powers are left out of the printout even when ShowArchivedPoas has put them in
        // the list.
        var active = Poas.Where(p => !p.IsArchived).ToList();
        if (active.Count > 0)
            builder.Section(T("Clients_Poas")).Grid(
                [T("Field_PoaNumber"), T("Field_PoaType"), T("Field_IssueDate"), T("Field_ExpiryDate"), T("Common_Status")],
                active.Select(p => (IReadOnlyList<string>)new[] { p.Number, p.TypeName, p.IssueDate, p.ExpiryDate, p.Status }));
        print.Preview(T("Print_ClientCard") + " — " + Title, builder);
    }
}
