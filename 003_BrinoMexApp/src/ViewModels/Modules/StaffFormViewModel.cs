/*
 * Backs the add/edit form for one staff member, with add mode chosen when the id is Guid.Empty.
 * LoadAsync reads the stored record, fills the job-title and user pick lists from the lookup and
 * user services, then copies the record's values into the bindable properties and the
 * custom-fields sub-form. SaveAsync builds a new StaffMember from those properties and either
 * creates or updates it. After a successful save, and on cancel, control returns to the host
 * page's detail or list view.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using BrinoMex.App.ViewModels.Settings;
using BrinoMex.Core.Security;
using BrinoMex.Core.Staff;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BrinoMex.App.ViewModels.Modules;

/// <summary>Add / edit card for the Staff &amp; users module (embedded in <see cref="StaffPageViewModel"/>).</summary>
public sealed partial class StaffFormViewModel : ViewModelBase, ISubPage
{
    private readonly StaffPageViewModel _host;
    private readonly Guid _id;
    private readonly IStaffService _staff;
    private readonly BrinoMex.Core.Configuration.ILookupService _lookups;
    private readonly IUserService _users;
    private readonly BrinoMex.Core.CustomFields.ICustomFieldService _customFields;
    private readonly ISensitiveDataPolicy _sensitive;
    private readonly BrinoMex.App.Services.LocalizationService _localization;

    /// <summary>
    /// Holds the stored record in edit mode and an empty StaffMember in add mode. LoadAsync reads
    /// it, and SaveAsync reuses its Id and CustomFields.
    /// </summary>
    private StaffMember _original = new();

    [ObservableProperty] private string? _nameAr = "";
    [ObservableProperty] private string? _nameEn = "";
    [ObservableProperty] private LookupOption? _jobTitle;
    [ObservableProperty] private string? _civilId;
    [ObservableProperty] private string? _barNo;
    [ObservableProperty] private DateTime? _hireDate;
    [ObservableProperty] private string? _mobile;
    [ObservableProperty] private string? _email;
    [ObservableProperty] private bool _isActive = true;
    [ObservableProperty] private UserOption? _user;
    [ObservableProperty] private string? _notes;

    public StaffFormViewModel(UiContext ui, StaffPageViewModel host, Guid id, IStaffService staff,
        BrinoMex.Core.Configuration.ILookupService lookups, IUserService users,
        BrinoMex.Core.CustomFields.ICustomFieldService customFields, ISensitiveDataPolicy sensitive,
        BrinoMex.App.Services.LocalizationService localization) : base(ui)
    {
        _host = host; _id = id; _staff = staff; _lookups = lookups; _users = users; _customFields = customFields; _sensitive = sensitive; _localization = localization;
    }

    public bool IsNew => _id == Guid.Empty;
    public string FormTitle => IsNew ? T("Staff_AddTitle") : Text.Format("Staff_EditTitle", _original.NameAr);
    /// <summary>
    /// New records can always set the civil ID. Existing ones can do so only when the
    /// sensitive-data policy allows viewing it.
    /// </summary>
    public bool CanEditCivilId => IsNew || _sensitive.CanView;

    public ObservableCollection<LookupOption> JobTitles { get; } = new();
    public ObservableCollection<UserOption> UserOptions { get; } = new();

    /// <summary>الحقول المخصّصة لبطاقة العضو — الصفحة لا ترسم الحقول كنصوص ثابتة.</summary>
    public CustomFieldsFormViewModel CustomFieldsForm { get; } = new();

    /// <summary>
    /// The record must be fetched before the lists are built, because both lists depend on its
    /// JobTitleId and UserId.
    /// </summary>
    public async Task LoadAsync()
    {
        var ar = _localization.IsArabic;
        if (!IsNew)
        {
            // مفقود ⇒ خطأ لا بطاقة بيضاء تُحفظ فتُصفّر السجل.
            _original = await _staff.GetAsync(_id) ?? throw new InvalidOperationException(T("Err_NotFound"));
        }
        // Raised here because FormTitle reads _original.NameAr, which may have just been replaced.
        OnPropertyChanged(nameof(FormTitle));

        JobTitles.Clear();
        // Passing the current JobTitleId lets an inactive title that is already assigned still
        // appear, marked with the disabled suffix.
        foreach (var j in await _lookups.GetSelectableItemsAsync("JobTitles", _original.JobTitleId, null))
            JobTitles.Add(new LookupOption(j.Id, j.IsActive ? j.DisplayName(ar) : j.DisplayName(ar) + " (" + T("Common_DisabledShort") + ")"));

        UserOptions.Clear();
        UserOptions.Add(new UserOption(null, T("Staff_NoUser")));
        // Inactive accounts are left out unless this member is already linked to that account.
        foreach (var u in (await _users.GetUsersAsync()).Where(u => u.IsActive || u.Id == _original.UserId))
            UserOptions.Add(new UserOption(u.Id, u.FullName + " (" + u.Username + ")"));

        NameAr = _original.NameAr;
        NameEn = _original.NameEn;
        JobTitle = JobTitles.FirstOrDefault(t => t.Id == _original.JobTitleId);
        CivilId = _original.CivilId;
        BarNo = _original.BarRegistrationNo;
        HireDate = _original.HireDate;
        Mobile = _original.Mobile;
        Email = _original.Email;
        // New members start as active. Existing ones keep their stored flag.
        IsActive = IsNew || _original.IsActive;
        // If the linked user is not in the list, the selection falls back to the no-user entry.
        User = UserOptions.FirstOrDefault(u => u.Id == _original.UserId) ?? UserOptions[0];
        Notes = _original.Notes;

        // تحميل تعريفات الحقول المخصّصة للموظفين وقيم بطاقة هذا العضو.
        CustomFieldsForm.Load(await _customFields.GetDefinitionsAsync("staff", false),
            _original.CustomFields, ar, T("Common_DisabledShort"));
    }

    [RelayCommand]
    private Task SaveAsync() => RunAsync(async () =>
    {
        // Stops before building the record when the custom-field inputs are flagged invalid.
        if (HasInvalidInput(CustomFieldsForm.Fields)) return;
        var input = new StaffMember
        {
            Id = _original.Id, NameAr = NameAr!, NameEn = NameEn, JobTitleId = JobTitle?.Id,
            CivilId = CivilId, BarRegistrationNo = BarNo, HireDate = HireDate,
            Mobile = Mobile, Email = Email, IsActive = IsActive, UserId = User?.Id, Notes = Notes,
            CustomFields = CustomFieldsForm.Collect(_original.CustomFields),
        };
        if (IsNew)
        {
            // On create, the new member's id comes from the result value. On update, the id this
            // form was opened with is used.
            var r = await _staff.CreateAsync(input);
            if (Check(r)) await _host.ShowDetailAsync(r.Value!.Id);
        }
        else
        {
            var r = await _staff.UpdateAsync(input);
            if (Check(r)) await _host.ShowDetailAsync(_id);
        }
    });

    [RelayCommand]
    private Task CancelAsync() => IsNew ? _host.ShowListAsync() : _host.ShowDetailAsync(_id);
}
