/*
 * Lets the user add or edit a client: it loads the stored client, or starts from a blank Client,
 * copies its fields into bindable properties, and rebuilds a Client from them on save. Saving
 * checks custom-field input, then asks the service for duplicates and asks the user to confirm
 * only when there are warnings and no errors. It then creates or updates the client and, on
 * success, asks the host to show the detail view. LoadAsync must run before saving, since it fills
 * Types, Type and _original.
 */
using System.Collections.ObjectModel;
using BrinoMex.Core.Clients;
using BrinoMex.Core.CustomFields;
using BrinoMex.Core.Security;
using BrinoMex.App.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BrinoMex.App.ViewModels.Modules;

/// <summary>نوعٌ مع اسمٍ معروضٍ لقائمة النوع (فرد/شركة) — تسهيلًا لعرضها في قائمةٍ منسدلةٍ.</summary>
public sealed record ClientTypeOption(ClientType Type, string Name)
{
    /// <summary>
    /// Returning Name lets a drop-down with no item template show the localized label.
    /// </summary>
    public override string ToString() => Name;
}

/// <summary>نموذج إضافة/تعديل موكِّل.</summary>
public sealed partial class ClientFormViewModel : ViewModelBase, ISubPage
{
    private readonly ClientsPageViewModel _host;
    private readonly Guid _id;
    private readonly IClientService _clients;
    private readonly ICustomFieldService _customFields;
    private readonly ISensitiveDataPolicy _sensitive;
    private readonly LocalizationService _localization;
    /// <summary>
    /// Starts as a blank Client so a new form loads its defaults from it; when editing, LoadAsync
    /// replaces it and SaveAsync reuses its Id and stored custom fields.
    /// </summary>
    private Client _original = new();

    public ClientFormViewModel(UiContext ui, ClientsPageViewModel host, Guid id, IClientService clients, ICustomFieldService customFields, ISensitiveDataPolicy sensitive, LocalizationService localization)
        : base(ui)
    {
        _host = host;
        _id = id;
        _clients = clients;
        _customFields = customFields;
        _sensitive = sensitive;
        _localization = localization;
    }

    /// <summary>
    /// An empty id means add mode; in edit mode, cancel and successful save both return to the
    /// detail view for this id.
    /// </summary>
    public bool IsNew => _id == Guid.Empty;
    public string FormTitle => IsNew ? T("Clients_AddTitle") : Text.Format("Clients_EditTitle", _original.Number);
    /// <summary>
    /// Sensitive fields are always editable while creating; when editing, the policy's CanView
    /// decides.
    /// </summary>
    public bool CanEditSensitive => IsNew || _sensitive.CanView;

    /// <summary>
    /// Changing the type also raises notifications for IsCompany and IsIndividual, so type-specific
    /// fields show or hide.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCompany), nameof(IsIndividual))]
    private ClientTypeOption? _type;

    [ObservableProperty] private string _nameAr = "";

    [ObservableProperty] private string _nameEn = "";
    [ObservableProperty] private string? _civilId, _commercialRegistration, _nationality, _mobile, _phone, _email, _address, _representativeName, _representativeCapacity, _notes;

    public ObservableCollection<ClientTypeOption> Types { get; } = [];
    public CustomFieldsFormViewModel CustomFieldsForm { get; } = new();

    public bool IsCompany => Type?.Type == ClientType.Company;
    /// <summary>
    /// A null Type counts as individual.
    /// </summary>
    public bool IsIndividual => !IsCompany;

    public async Task LoadAsync()
    {
        if (!IsNew)
        {
            // A missing client throws instead of opening an empty edit form.
            _original = await _clients.GetAsync(_id) ?? throw new InvalidOperationException(T("Err_NotFound"));
        }

        // Raised after _original is replaced, because FormTitle reads its Number.
        OnPropertyChanged(nameof(FormTitle));
        Types.Clear();
        Types.Add(new(ClientType.Individual, T("Enum_ClientType_Individual")));
        Types.Add(new(ClientType.Company, T("Enum_ClientType_Company")));
        // First throws if _original.Type matches neither of the two options just added.
        Type = Types.First(t => t.Type == _original.Type);
        NameAr = _original.NameAr;
        NameEn = _original.NameEn;
        CivilId = _original.CivilId;
        CommercialRegistration = _original.CommercialRegistration;
        Nationality = _original.Nationality;
        Mobile = _original.Mobile;
        Phone = _original.Phone;
        Email = _original.Email;
        Address = _original.Address;
        RepresentativeName = _original.RepresentativeName;
        RepresentativeCapacity = _original.RepresentativeCapacity;
        Notes = _original.Notes;
        CustomFieldsForm.Load(await _customFields.GetDefinitionsAsync("clients", false), _original.CustomFields, _localization.IsArabic, T("Common_DisabledShort"));
    }

    [RelayCommand]
    private Task SaveAsync() => RunAsync(async () =>
    {
        // Bad custom-field input stops the save before any service call.
        if (HasInvalidInput(CustomFieldsForm.Fields))
        {
            return;
        }
        var entity = new Client
        {
            Id = _original.Id,
            Type = Type?.Type ?? ClientType.Individual,
            NameAr = NameAr,
            NameEn = NameEn,
            CivilId = CivilId,
            CommercialRegistration = CommercialRegistration,
            Nationality = Nationality,
            Mobile = Mobile,
            Phone = Phone,
            Email = Email,
            Address = Address,
            RepresentativeName = RepresentativeName,
            RepresentativeCapacity = RepresentativeCapacity,
            Notes = Notes,
            CustomFields = CustomFieldsForm.Collect(_original.CustomFields),
        };
        var duplicates = await _clients.CheckDuplicatesAsync(entity);
        // Warnings are joined one per line; when there are errors, the dialog is skipped and the
        // save goes straight to create or update.
        if (duplicates.Errors.Count == 0 && duplicates.Warnings.Count > 0
            && !Dialogs.Confirm(T("Clients_DuplicateTitle"), string.Join(Environment.NewLine, duplicates.Warnings) + Environment.NewLine + Environment.NewLine + T("Clients_DuplicateContinue"), T("Common_Save"), false))
        {
            return;
        }
        if (IsNew)
        {
            var result = await _clients.CreateAsync(entity);
            if (Check(result))
            {
                // A new client's id comes from the returned entity, because _id is empty in add
                // mode.
                await _host.ShowDetailAsync(result.Value!.Id);
            }
        }
        else
        {
            var result = await _clients.UpdateAsync(entity);
            if (Check(result))
            {
                await _host.ShowDetailAsync(_id);
            }
        }
    });

    [RelayCommand]
    private Task CancelAsync() => IsNew ? _host.ShowListAsync() : _host.ShowDetailAsync(_id);
}
