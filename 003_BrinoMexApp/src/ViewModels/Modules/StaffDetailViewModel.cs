/*
 * Shows one staff member's record and reacts to actions on it. LoadAsync fetches the record by its
 * id and resolves the job title and linked user. It fills Fields and CustomValues and sets the
 * archive text. It then reloads the linked cases, upcoming sessions and the Work panel, and
 * finally raises change notices for the permission flags. Archive and Restore call the staff
 * service and rerun LoadAsync on success, while Edit and Back hand control to the host page. Print
 * builds its document from whatever Fields and CustomValues hold at that moment.
 */
using System.Collections.ObjectModel;

using BrinoMex.App.Services;
using BrinoMex.App.Views.Dialogs;
using BrinoMex.Core.Cases;
using BrinoMex.Core.Configuration;
using BrinoMex.Core.CustomFields;
using BrinoMex.Core.Modules;
using BrinoMex.Core.Security;
using BrinoMex.Core.Sessions;
using BrinoMex.Core.Staff;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using Microsoft.Extensions.DependencyInjection;

namespace BrinoMex.App.ViewModels.Modules;

/// <summary>"Show" view of a staff member: fields, custom fields, archive state,
/// inline Archive/Restore actions and printing.</summary>
public sealed partial class StaffDetailViewModel : ViewModelBase, ISubPage
{
    StaffPageViewModel _host;
    Guid _id;
    IStaffService _staff;
    ILookupService _lookups;
    IUserService _users;
    ICustomFieldService _customFields;
    IAuthorizationService _authz;
    IPrintService _print;
    LocalizationService _localization;
    ICaseService _cases;
    ISessionService _sessions;
    IModuleService _modules;
    AppNavigator _navigator;

    [ObservableProperty] StaffMember? _record;
    [ObservableProperty] string _name = "";
    [ObservableProperty] string? _archiveInfo;

    public StaffDetailViewModel(UiContext ui, StaffPageViewModel host, Guid id, IStaffService staff, ILookupService lookups, IUserService users, ICustomFieldService customFields, IAuthorizationService authz, IPrintService print, LocalizationService localization, ICaseService cases, ISessionService sessions, IModuleService modules, AppNavigator navigator, IServiceProvider services) : base(ui)
    {
        _host = host;
        _id = id;
        _staff = staff;
        _lookups = lookups;
        _users = users;
        _customFields = customFields;
        _authz = authz;
        _print = print;
        _localization = localization;
        _cases = cases;
        _sessions = sessions;
        _modules = modules;
        _navigator = navigator;
        // Work comes from the service provider rather than a constructor parameter; LoadAsync
        // fills it later with this staff id and archive state.
        Work = services.GetRequiredService<LinkedWorkViewModel>();
    }

    public LinkedWorkViewModel Work { get; }

    public ObservableCollection<CaseLink> Cases { get; } = [];
    public ObservableCollection<string> UpcomingSessions { get; } = [];

    /// <summary>
    /// Both flags query module availability and permission on every read, so nothing signals a
    /// change on its own; LoadLinksAsync raises their notices by hand.
    /// </summary>
    public bool CasesAvailable => _modules.IsAvailable("cases") && _authz.Can("cases", "view");
    public bool SessionsAvailable => _modules.IsAvailable("sessions") && _authz.Can("sessions", "view");

    /// <summary>Reloads the open cases this staff member leads and their upcoming sessions.</summary>
    async Task LoadLinksAsync()
    {
        // Clearing first makes a reload replace the lists instead of appending, and leaves a list
        // empty when its module is unavailable.
        Cases.Clear();
        UpcomingSessions.Clear();
        if (CasesAvailable)
        {
            // Statuses are keyed by Id for the per-case lookup below; ToDictionary throws if two
            // items share an Id.
            var statusMap = (await _lookups.GetItemsAsync("CaseStatuses", true))
                .ToDictionary(s => s.Id);
            // A case with no status looks up Guid.Empty; when the lookup fails s is default, so
            // the label becomes "" and s?.Color yields null.
            foreach (var c in await _cases.SearchAsync(new CaseQuery { LawyerId = _id, Open = true }))
                Cases.Add(new CaseLink(c.Id, c.Number, c.Subject, statusMap.TryGetValue(c.StatusId ?? Guid.Empty, out var s) ? s.DisplayName(_localization.IsArabic) : "", s?.Color, c.IsArchived));
        }
        if (SessionsAvailable)
        {
            // DateTime.Today has a zero time part, so sessions earlier today are still listed as
            // upcoming.
            foreach (var u in await _sessions.SearchAsync(new SessionQuery { LawyerId = _id, From = DateTime.Today, Status = SessionStatus.Upcoming }))
                UpcomingSessions.Add($"{u.Session.Date:dd/MM/yyyy HH:mm} — {u.Case.Number} — {u.Case.Subject}");
        }
        OnPropertyChanged(nameof(CasesAvailable));
        OnPropertyChanged(nameof(SessionsAvailable));
    }

    [RelayCommand]
    Task OpenCaseAsync(CaseLink link)
        => _navigator.OpenAsync<CasesPageViewModel>("cases", p => p.ShowDetailAsync(link.Id));

    public ObservableCollection<DetailField> Fields { get; } = [];
    public ObservableCollection<DetailField> CustomValues { get; } = [];

    /// <summary>
    /// Record?.IsArchived == false is false while Record is null, so all three flags stay false
    /// until the first load finishes.
    /// </summary>
    public bool CanEdit => _authz.Can("staff", "edit") && Record?.IsArchived == false;
    public bool CanArchive => _authz.Can("staff", "delete") && Record?.IsArchived == false;
    public bool CanRestore => _authz.Can("staff", "delete") && Record?.IsArchived == true;

    public async Task LoadAsync()
    {
        // A missing record throws instead of showing an empty page.
        var staff = await _staff.GetAsync(_id)
            ?? throw new InvalidOperationException(T("Err_NotFound"));
        var ar = _localization.IsArabic;

        Record = staff;
        Name = staff.DisplayName(ar);

        var title = staff.JobTitleId is { } jt
            ? (await _lookups.GetItemAsync("JobTitles", jt))?.DisplayName(ar)
            : null;
        // The linked user is found by scanning the full user list; a UserId with no match leaves
        // the field empty, and the HasValue filter below then drops it.
        var user = staff.UserId is { } uid ? (await _users.GetUsersAsync()).FirstOrDefault(u => u.Id == uid) : null;

        // Only fields with a value are kept, so the page and the printed card both omit blank
        // entries.
        DetailFields.Fill(Fields, new DetailField[]
        {
            new(T("Field_NameAr"), staff.NameAr),
            new(T("Field_NameEn"), staff.NameEn),
            new(T("Field_JobTitle"), title),
            new(T("Field_CivilId"), staff.CivilId),
            new(T("Field_BarNumber"), staff.BarRegistrationNo),
            new(T("Field_HireDate"), DetailFields.Date(staff.HireDate)),
            new(T("Field_Mobile"), staff.Mobile),
            new(T("Field_Email"), staff.Email),
            new(T("Field_LinkedUser"), user == null ? null : $"{user.FullName} ({user.Username})"),
            new(T("Common_Status"), T(staff.IsActive ? "Common_Active" : "Common_Inactive")),
            new(T("Field_Notes"), staff.Notes),
        }.Where(f => f.HasValue));
        DetailFields.Fill(CustomValues, await DetailFields.CustomAsync(_customFields, "staff", staff.CustomFields, ar));

        // A missing archive reason shows as "—"; ArchiveInfo is null for records that are not
        // archived.
        ArchiveInfo = staff.IsArchived
            ? Text.Format("Archive_Info", DetailFields.Date(staff.ArchivedAt), staff.ArchiveReason ?? "—")
            : null;

        await LoadLinksAsync();
        await Work.LoadAsync(null, null, staff.Id, staff.IsArchived);
        // Setting Record does not refresh these computed flags, so they are raised here after the
        // new Record is in place.
        OnPropertyChanged(nameof(CanEdit));
        OnPropertyChanged(nameof(CanArchive));
        OnPropertyChanged(nameof(CanRestore));
    }

    [RelayCommand] Task BackAsync() => _host.ShowListAsync();
    [RelayCommand] Task EditAsync() => _host.ShowFormAsync(_id);

    [RelayCommand]
    Task ArchiveAsync() => RunAsync(async () =>
    {
        var fields = Dialogs.Prompt(T("Archive_Title"), Text.Format("Archive_Confirm", Name),
            [new(T("Archive_Reason"), PromptFieldKind.Multiline)],
            T("Common_Archive"));
        // Prompt returns null when the user cancels; otherwise fields[0] holds the reason text.
        if (fields is null) return;
        // The view reloads only when Check accepts the result, so a failed archive leaves the
        // shown data unchanged.
        if (Check(await _staff.ArchiveAsync(_id, fields[0]))) await LoadAsync();
    });

    [RelayCommand]
    Task RestoreAsync() => RunAsync(async () =>
    {
        if (Check(await _staff.RestoreAsync(_id))) await LoadAsync();
    });

    [RelayCommand]
    void Print()
    {
        var doc = _print.NewDocument()
            .Title(T("Print_StaffCard"), Name)
            .Fields(Fields.Select(f => (f.Label, f.Value)));
        // The custom-fields section is added only when at least one custom value exists.
        if (CustomValues.Any(v => v.HasValue))
            doc.Section(T("Settings_CustomFields")).Fields(CustomValues.Select(f => (f.Label, f.Value)));
        _print.Preview(T("Print_StaffCard") + " — " + Name, doc);
    }
}
