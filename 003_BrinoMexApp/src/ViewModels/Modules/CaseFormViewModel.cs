/*
 * Drives the form that creates or edits a case. LoadAsync must run first: it fetches the case when
 * an id was given (an empty id means a new case), fills every pick list from the lookup, client
 * and staff services, and copies the case's values into the bound properties. The lists are built
 * so that values already stored on the case stay selectable even when they are disabled or
 * unavailable. SaveAsync checks the input, builds a Case from the properties and the loaded
 * _original, then creates or updates it and asks the host page to show the details; CancelAsync
 * goes back without saving.
 */
using BrinoMex.Core.Cases;
using BrinoMex.Core.Clients;
using BrinoMex.Core.Common;
using BrinoMex.Core.Configuration;
using BrinoMex.Core.CustomFields;
using BrinoMex.Core.Staff;
using BrinoMex.App.Services;
using BrinoMex.App.ViewModels.Settings;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using System.Globalization;

namespace BrinoMex.App.ViewModels.Modules;

/// <summary>
/// نموذج ملف قضية — جزء القضايا.
/// </summary>
public sealed partial class CaseFormViewModel : ViewModelBase, ISubPage
{
    private readonly CasesPageViewModel _host;
    /// <summary>
    /// Guid.Empty here means a new case; IsNew and the save and cancel paths all branch on it.
    /// </summary>
    private readonly Guid _idParam;
    /// <summary>
    /// Preselects the client only for a new case; when editing, the stored client is selected
    /// instead.
    /// </summary>
    private readonly Guid _clientParam;
    private readonly ICaseService _cases;
    private readonly IClientService _clients;
    private readonly ILookupService _lookups;
    private readonly IStaffService _staff;
    private readonly ICustomFieldService _customFields;
    private readonly LocalizationService _loc;
    /// <summary>
    /// Starts as an empty Case so a new form has defaults to copy from; LoadAsync replaces it when
    /// editing.
    /// </summary>
    private Case _original = new();

    [ObservableProperty] private string _subject;
    [ObservableProperty] private LookupOption? _type;
    [ObservableProperty] private LookupOption? _status;
    [ObservableProperty] private ClientOption? _client;
    [ObservableProperty] private LookupOption? _clientRole;
    [ObservableProperty] private StaffPick? _lawyer;
    [ObservableProperty] private string? _claimAmount;
    [ObservableProperty] private DateTime? _openDate;
    [ObservableProperty] private DateTime? _closeDate;
    [ObservableProperty] private string? _notes;

    public CaseFormViewModel(UiContext ui, CasesPageViewModel host, Guid id, Guid clientId,
        ICaseService cases, IClientService clients, ILookupService lookups, IStaffService staff,
        ICustomFieldService customFields, LocalizationService localization) : base(ui)
    {
        _host = host;
        _idParam = id;
        _clientParam = clientId;
        _cases = cases;
        _clients = clients;
        _lookups = lookups;
        _staff = staff;
        _customFields = customFields;
        _loc = localization;

        _subject = "";
        _openDate = DateTime.Today;
    }

    public bool IsNew => _idParam == Guid.Empty;
    public string FormTitle => IsNew ? T("Cases_AddTitle") : Text.Format("Cases_EditTitle", _original.Number);

    public ObservableCollection<LookupOption> Types { get; } = new();
    public ObservableCollection<LookupOption> Statuses { get; } = new();
    public ObservableCollection<LookupOption> Roles { get; } = new();
    public ObservableCollection<ClientOption> Clients { get; } = new();
    public ObservableCollection<StaffPick> Lawyers { get; } = new();
    public ObservableCollection<TeamMemberOption> TeamOptions { get; } = new();
    public ObservableCollection<OpponentEditViewModel> Opponents { get; } = new();
    public CustomFieldsFormViewModel CustomFieldsForm { get; } = new();

    /// <summary>
    /// Inactive items keep their name but get a short disabled suffix, so a kept inactive choice is
    /// visibly marked.
    /// </summary>
    private string Label(LookupItem i) => i.IsActive ? i.DisplayName(_loc.IsArabic) : i.DisplayName(_loc.IsArabic) + " (" + T("Common_DisabledShort") + ")";

    // المحامي المعيَّن يبقى متاحًا في القائمة عند التعديل
    private async Task FillInChargeAndTeamAsync()
    {
        // المحامي المعيَّن
        var staff = await _staff.GetOptionsAsync(_original.ResponsibleLawyerId);
        // Lawyers[0] is always the None entry with a null Id; LoadAsync falls back to it, and it
        // saves as no responsible lawyer.
        Lawyers.Clear();
        Lawyers.Add(new StaffPick(null, T("Common_None")));
        foreach (var s in staff)
            Lawyers.Add(new StaffPick(s.Id, s.Name));

        // أعضاء الفريق: المتاحون + أعضاء الفريق المحفوظون حتى لو لم يعودوا متاحين
        TeamOptions.Clear();
        var teamIds = _original.TeamIds.ToHashSet();
        var staffIds = await _staff.GetOptionsAsync(null);
        var others = await Task.WhenAll(
            teamIds.Select(id => _staff.GetOptionsAsync(id)));
        // DistinctBy keeps the first copy of each staff id, so a member found both in the general
        // list and in a per-member lookup appears once. For example, team {A, B} with only A in
        // the general list still yields both A and B.
        var teamPool = staffIds.Concat(others.SelectMany(x => x)).DistinctBy(s => s.Id);
        foreach (var s in teamPool)
            if (s.IsAvailable || teamIds.Contains(s.Id))
                TeamOptions.Add(new TeamMemberOption(s.Id, s.Name) { IsSelected = teamIds.Contains(s.Id) });
    }

    // ----- LOAD -----
    public async Task LoadAsync()
    {
        if (!IsNew)
        {
            // A missing case throws here, before any list is filled.
            _original = await _cases.GetAsync(_idParam) ?? throw new InvalidOperationException(T("Err_NotFound"));
        }
        // FormTitle reads _original.Number, so the title is raised only after the case is loaded.
        OnPropertyChanged(nameof(FormTitle));

        await FillLookupAsync(Types, "CaseTypes", _original.TypeId);
        await FillLookupAsync(Statuses, "CaseStatuses", _original.StatusId);

        // الأدوار المستخدمة في القضية حاليًا تبقى قابلة للاختيار حتى لو أُوقف الدور
        var roleIds = _original.Opponents.Select(o => o.RoleId).Append(_original.ClientRoleId)
            .Where(r => r != null).Select(r => r!.Value).ToList();
        // Roles[0] is a None option with Guid.Empty; the client role and opponents fall back to
        // it, and ZeroToNull turns it back into null on save.
        Roles.Clear();
        Roles.Add(new LookupOption(Guid.Empty, T("Common_None")));
        foreach (var r in (await _lookups.GetItemsAsync("PartyRoles", true)).Where(r => r.IsActive || roleIds.Contains(r.Id)))
            Roles.Add(new LookupOption(r.Id, Label(r)));

        Clients.Clear();
        // Passes the stored client's id when editing and null for a new case.
        foreach (var c in await _clients.GetOptionsAsync(IsNew ? null : _original.ClientId))
            Clients.Add(c);

        // Must follow the load of _original, because both the lawyer list and the team pool are
        // keyed on its lawyer and team ids.
        await FillInChargeAndTeamAsync();

        Subject = _original.Subject;
        Type = Types.FirstOrDefault(t => t.Id == _original.TypeId);
        // A new case with no stored status takes the first status offered; an edit whose status is
        // not in the list leaves Status null.
        Status = Statuses.FirstOrDefault(s => s.Id == _original.StatusId) ?? (IsNew ? Statuses.FirstOrDefault() : null);
        Client = Clients.FirstOrDefault(c => c.Id == (IsNew ? _clientParam : _original.ClientId));
        ClientRole = Roles.FirstOrDefault(r => r.Id == _original.ClientRoleId) ?? Roles[0];
        Lawyer = Lawyers.FirstOrDefault(l => l.Id == _original.ResponsibleLawyerId) ?? Lawyers[0];
        // Uses the invariant culture to match the parse in SaveAsync. "0.###" drops trailing zeros
        // and rounds to three decimals, so 1500.50 shows as 1500.5 and 12.34567 as 12.346.
        ClaimAmount = _original.ClaimAmount?.ToString("0.###", CultureInfo.InvariantCulture);
        OpenDate = IsNew ? DateTime.Today : _original.OpenDate;
        CloseDate = _original.CloseDate;
        Notes = _original.Notes;

        Opponents.Clear();
        foreach (var o in _original.Opponents)
        {
            Opponents.Add(new OpponentEditViewModel
            {
                Id = o.Id,
                Name = o.Name,
                Role = Roles.FirstOrDefault(r => r.Id == o.RoleId) ?? Roles[0],
                Lawyer = o.Lawyer,
                Notes = o.Notes
            });
        }

        // Definitions for the cases key are combined with the values stored on the case.
        CustomFieldsForm.Load(await _customFields.GetDefinitionsAsync("cases"), _original.CustomFields,
            _loc.IsArabic, T("Common_DisabledShort"));
    }

    /// <summary>
    /// Passes the current id so the service can keep that choice among the options; withNone adds a
    /// leading Guid.Empty entry.
    /// </summary>
    private async Task FillLookupAsync(ObservableCollection<LookupOption> target, string key, Guid? current, bool withNone = false)
    {
        target.Clear();
        if (withNone)
            target.Add(new LookupOption(Guid.Empty, T("Common_None")));
        foreach (var i in await _lookups.GetSelectableItemsAsync(key, current))
            target.Add(new LookupOption(i.Id, Label(i)));
    }

    // ----- COMMANDS -----
    [RelayCommand] private void AddOpponent() => Opponents.Add(new OpponentEditViewModel { Role = Roles.FirstOrDefault() });
    [RelayCommand] private void RemoveOpponent(OpponentEditViewModel o) => Opponents.Remove(o);

    [RelayCommand]
    private Task SaveAsync() => RunAsync(async () =>
    {
        // Custom-field validation runs first; on failure the method returns before anything is
        // parsed or saved.
        if (HasInvalidInput(CustomFieldsForm.Fields)) return;

        decimal? amount = null;
        if (!string.IsNullOrWhiteSpace(ClaimAmount))
        {
            // A blank amount means none. Otherwise the parse uses NumberStyles.Number in the
            // invariant culture, so "1,500.5" gives 1500.5, while "12.3.4" fails and stops the
            // save with a format error.
            if (!decimal.TryParse(ClaimAmount.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out var a))
            {
                ErrorMessage = T("Err_AmountFormat");
                return;
            }
            amount = a;
        }
        // The amount check comes first, so a bad amount is reported even when no client is chosen.
        if (Client == null)
        {
            ErrorMessage = T("Err_ClientRequired");
            return;
        }

        // Id and the prior custom-field values come from _original, which for a new case is the
        // fresh default Case. When editing, the status is taken from the loaded case, not from the
        // Status picker. A null open date saves as today.
        var toSave = new Case
        {
            Id = _original.Id,
            Subject = Subject,
            TypeId = Type?.Id,
            StatusId = IsNew ? Status?.Id : _original.StatusId,
            ClientId = Client.Id,
            ClientRoleId = ZeroToNull(ClientRole),
            ResponsibleLawyerId = Lawyer?.Id,
            ClaimAmount = amount,
            OpenDate = OpenDate ?? DateTime.Today,
            CloseDate = CloseDate,
            Notes = Notes,
            TeamIds = TeamOptions.Where(t => t.IsSelected).Select(t => t.Id).ToList(),
            Opponents = Opponents.Select(o => new CaseParty
            {
                Id = o.Id,
                Name = o.Name,
                RoleId = ZeroToNull(o.Role),
                Lawyer = o.Lawyer,
                Notes = o.Notes
            }).ToList(),
            CustomFields = CustomFieldsForm.Collect(_original.CustomFields)
        };

        // A new case navigates to the id returned in the result, while an update reuses _idParam;
        // navigation happens only when Check returns true.
        if (IsNew)
        {
            var r = await _cases.CreateAsync(toSave);
            if (Check(r))
                await _host.ShowDetailAsync(r.Value.Id);
        }
        else
        {
            var r = await _cases.UpdateAsync(toSave);
            if (Check(r))
                await _host.ShowDetailAsync(_idParam);
        }
    });

    /// <summary>
    /// Cancel goes to the list for a new case, or back to the details of the edited case, which are
    /// unchanged because nothing was saved.
    /// </summary>
    [RelayCommand]
    private Task CancelAsync() => IsNew ? _host.ShowListAsync() : _host.ShowDetailAsync(_idParam);

    /// <summary>
    /// Maps both a missing option and the None entry to null; for example, Roles[0] with Guid.Empty
    /// becomes null.
    /// </summary>
    internal static Guid? ZeroToNull(LookupOption? o) => o == null || o.Id == Guid.Empty ? null : o.Id;
}
