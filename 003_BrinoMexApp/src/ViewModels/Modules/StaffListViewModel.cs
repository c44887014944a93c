/*
 * Builds the staff list from a staff search plus the job-title lookup. It reloads whenever the
 * search text or the archived toggle changes, and sends add, open and export actions to the host
 * page or the export helper. LoadAsync clears and refills Rows, and export reads whatever Rows
 * holds at that moment.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrinoMex.Core.Configuration;
using BrinoMex.Core.Export;
using BrinoMex.Core.Security;
using BrinoMex.Core.Staff;
using BrinoMex.App.Services;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
namespace BrinoMex.App.ViewModels.Modules;

/// <summary>
/// JobTitle holds the title's localized name, or an empty string when no lookup item matches the
/// staff member's title id.
/// </summary>
public sealed record StaffRow(Guid Id, string Name, string JobTitle, string Mobile, string Email, string BarNo, bool IsActive, bool IsArchived);

public sealed partial class StaffListViewModel(UiContext ui, StaffPageViewModel host, IStaffService staff, ILookupService lookups,
    IAuthorizationService authz, ExportHelper export, LocalizationService localization) : ViewModelBase(ui), ISubPage
{
    private readonly StaffPageViewModel _host = host;
    private readonly IStaffService _staff = staff;
    private readonly ILookupService _lookups = lookups;
    private readonly IAuthorizationService _authz = authz;
    private readonly ExportHelper _export = export;
    private readonly LocalizationService _loc = localization;

    [ObservableProperty] private string _search = "";
    [ObservableProperty] private bool _includeArchived;
    public ObservableCollection<StaffRow> Rows { get; } = [];
    [ObservableProperty] private int _count;
    public bool CanCreate => _authz.Can("staff", "create");

    public async Task LoadAsync()
    {
        var isLatest = BeginReload();
        var ar = _loc.IsArabic;
        // Inactive titles are included so that staff whose title was later deactivated still show
        // its name.
        var titles = await _lookups.GetItemsAsync("JobTitles", includeInactive: true);
        var items = await _staff.SearchAsync(Search, IncludeArchived);
        if (!isLatest()) return;
        // Rows are cleared only after both awaits finish, so the old rows stay visible while the
        // data loads.
        Rows.Clear();
        foreach (var s in items)
            Rows.Add(new StaffRow(s.Id, s.DisplayName(ar), titles.FirstOrDefault(t => t.Id == s.JobTitleId)?.DisplayName(ar) ?? "", s.Mobile, s.Email, s.BarRegistrationNo, s.IsActive, s.IsArchived));
        Count = Rows.Count;
    }

    /// <summary>
    /// Every change to the search text starts a reload, and the task is discarded so the setter
    /// returns at once.
    /// </summary>
    partial void OnSearchChanged(string value) => _ = RunAsync(LoadAsync);
    partial void OnIncludeArchivedChanged(bool value) => _ = RunAsync(LoadAsync);
    [RelayCommand]
    private Task AddAsync() => _host.ShowFormAsync(null);
    [RelayCommand]
    private Task OpenAsync(StaffRow row) => _host.ShowDetailAsync(row.Id);
    [RelayCommand]
    private Task ExportAsync() => RunAsync(async () =>
    {
        var cols = new[] { new ExportColumn(T("Field_NameAr")), new ExportColumn(T("Field_JobTitle")), new ExportColumn(T("Field_Mobile")), new ExportColumn(T("Field_Email")),
            new ExportColumn(T("Field_BarNumber")), new ExportColumn(T("Common_Status")) };
        // The status cell for an archived row reads Common_Archived even when IsActive is true.
        // Only rows that are not archived fall back to Active or Inactive.
        var data = Rows.Select(r => new object[] { r.Name, r.JobTitle, r.Mobile, r.Email, r.BarNo, T(r.IsArchived ? "Common_Archived" : (r.IsActive ? "Common_Active" : "Common_Inactive")) }).ToList();
        // Only the rows currently shown are exported, so the current search and archived filter
        // apply to the file.
        await _export.ExportAsync(T("Nav_Staff"), "BRINOMEX-staff", cols, data);
    });
}
