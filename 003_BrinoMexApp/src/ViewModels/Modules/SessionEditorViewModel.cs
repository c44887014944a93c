/*
 * Drives the hearing editor by filling option lists, then setting the bound fields either blank
 * for a new hearing or from an existing CourtSession, and finally building a new CourtSession that
 * is sent to create or update. Lists must be filled before selections are set, because every
 * selection is looked up in its list by id. The _loading flag silences OnCaseChanged and
 * OnCourtChanged while loaders assign values. Outside loading, picking a case fills court and
 * circuit from its current stage (new hearings only), and changing the court reloads the circuits
 * and clears the chosen one. TimeText turns the typed time into a TimeSpan and joins it to the
 * picked date.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrinoMex.App.ViewModels.Settings;
using BrinoMex.App.Services;
using BrinoMex.Core.Cases;
using BrinoMex.Core.Configuration;
using BrinoMex.Core.CustomFields;
using BrinoMex.Core.Sessions;
using BrinoMex.Core.Staff;

namespace BrinoMex.App.ViewModels.Modules;

/// <summary>
/// يقبل "15:30"، و" 3:30 م" غير مقبول. يقبل أيضًا "1530" و"15".
/// </summary>
public static class TimeText
{
    public static string Format(DateTime d) => d.ToString("HH:mm", CultureInfo.InvariantCulture);

    /// <summary>
    /// Empty or null text returns false with a zero time. A bare hour of up to two digits from 0 to
    /// 23 is accepted first, so "7" gives 07:00. Anything else must match h:mm, hh:mm or hhmm
    /// exactly, for example "9:30" or "1530", and must also be under one day.
    /// </summary>
    public static bool TryParse(string? text, out TimeSpan time)
    {
        time = default;
        var t = text?.Trim() ?? "";
        if (t.Length == 0) return false;
        // ساعة مجردة: "15" = 15:00.
        if (int.TryParse(t, out var h) && t.Length <= 2 && h >= 0 && h < 24)
        {
            time = TimeSpan.FromHours(h);
            return true;
        }
        return TimeSpan.TryParseExact(t, ["h\\:mm", "hh\\:mm", "hhmm"], CultureInfo.InvariantCulture, out time)
            && time < TimeSpan.FromDays(1);
    }

    /// <summary>
    /// Returns null when the date is missing or the time does not parse. The date's own time part
    /// is dropped before the parsed time is added.
    /// </summary>
    public static DateTime? Combine(DateTime? date, string? time)
        => date is { } d && TryParse(time, out var ts) ? d.Date + ts : null;
}

/// <summary>محامي الحصة (اختياري).</summary>
public sealed record StaffPick(Guid? Id, string Name)
{
    public override string ToString() => Name;
}

public sealed partial class SessionEditorViewModel : ViewModelBase
{
    private readonly ISessionService _sessions;
    private readonly ICaseService _cases;
    private readonly ILookupService _lookups;
    private readonly IStaffService _staff;
    private readonly ICustomFieldService _customFields;
    private readonly LocalizationService _localization;
    /// <summary>
    /// Holds the session being edited, or an empty one for a new hearing. Its id, outcome, next
    /// date and custom fields are copied into the saved item, and its current ids go to the list
    /// loaders.
    /// </summary>
    private CourtSession _original = new();
    /// <summary>
    /// Without this flag, setting Court during an edit load would trigger OnCourtChanged and wipe
    /// the stored circuit.
    /// </summary>
    private bool _loading;

    public SessionEditorViewModel(UiContext ui, ISessionService sessions, ICaseService cases,
                                  ILookupService lookups, IStaffService staff,
                                  ICustomFieldService customFields, LocalizationService localization) : base(ui)
    {
        _sessions = sessions; _cases = cases; _lookups = lookups; _staff = staff;
        _customFields = customFields; _localization = localization;
    }

    public ObservableCollection<CaseOption> CaseOptions { get; } = [];
    public ObservableCollection<LookupOption> Courts { get; } = [];
    public ObservableCollection<LookupOption> Circuits { get; } = [];
    public ObservableCollection<LookupOption> Types { get; } = [];
    public ObservableCollection<StaffPick> Lawyers { get; } = [];
    public CustomFieldsFormViewModel CustomFieldsForm { get; } = new();

    [ObservableProperty] private bool _isNew = true;
    [ObservableProperty] private bool _caseFixed;
    [ObservableProperty] private string _title = "";
    [ObservableProperty] private CaseOption? _case;
    [ObservableProperty] private DateTime? _date;
    [ObservableProperty] private string _time = "09:00";
    [ObservableProperty] private LookupOption? _court;
    [ObservableProperty] private LookupOption? _circuit;
    [ObservableProperty] private LookupOption? _type;
    [ObservableProperty] private StaffPick? _lawyer;
    [ObservableProperty] private string? _notes;

    public event EventHandler? Saved;
    public event EventHandler? Cancelled;

    /// <summary>
    /// An inactive item gets the short disabled tag in parentheses after its name.
    /// </summary>
    private string Label(LookupItem i) => i.IsActive ? i.DisplayName(_localization.IsArabic)
                                                     : $"{i.DisplayName(_localization.IsArabic)} ({T("Common_DisabledShort")})";

    public async Task LoadNewAsync(Guid? caseId, DateTime? date)
    {
        _original = new CourtSession();
        IsNew = true; CaseFixed = caseId is not null;
        Title = T("Sessions_AddTitle");
        await LoadListsAsync(caseId);
        // Set only after the lists are filled, so the case change is not handled as a user pick.
        _loading = true;
        Case = CaseOptions.FirstOrDefault(c => c.Id == caseId);
        Date = date ?? DateTime.Today; Time = "09:00"; Type = null;
        Court = null; Circuit = null; Circuits.Clear();
        // Index 0 is always the null-id "none" entry, so a new hearing starts with no lawyer.
        Lawyer = Lawyers.FirstOrDefault();
        Notes = null;
        _loading = false;
        // Runs after _loading is cleared and sets the flag again itself while it assigns court and
        // circuit.
        await PrefillFromCaseAsync();
        CustomFieldsForm.Load(await _customFields.GetDefinitionsAsync("sessions"), null, _localization.IsArabic, T("Common_DisabledShort"));
    }

    public async Task LoadEditAsync(CourtSession s)
    {
        _original = s;
        IsNew = false; CaseFixed = true;
        Title = T("Sessions_EditTitle");
        await LoadListsAsync(s.CaseId);
        _loading = true;
        Case = CaseOptions.FirstOrDefault(c => c.Id == s.CaseId);
        Date = s.Date.Date; Time = TimeText.Format(s.Date);
        Court = Courts.FirstOrDefault(c => c.Id == s.CourtId);
        // OnCourtChanged is silenced here, so the circuits are loaded explicitly before the stored
        // circuit is matched.
        await LoadCircuitsAsync();
        Circuit = Circuits.FirstOrDefault(c => c.Id == s.CircuitId);
        Type = Types.FirstOrDefault(t => t.Id == s.TypeId);
        // If the stored lawyer is not in the list, the "none" entry is used instead.
        Lawyer = Lawyers.FirstOrDefault(l => l.Id == s.AttendingLawyerId) ?? Lawyers[0];
        Notes = s.Notes;
        _loading = false;
        CustomFieldsForm.Load(await _customFields.GetDefinitionsAsync("sessions"), s.CustomFields, _localization.IsArabic, T("Common_DisabledShort"));
    }

    private async Task LoadListsAsync(Guid? caseId)
    {
        CaseOptions.Clear();
        foreach (var c in await _cases.GetOptionsAsync(caseId)) CaseOptions.Add(c);
        Courts.Clear();
        foreach (var c in await _lookups.GetSelectableItemsAsync("Courts", _original.CourtId))
            Courts.Add(new LookupOption(c.Id, Label(c)));
        Types.Clear();
        foreach (var t in await _lookups.GetSelectableItemsAsync("SessionTypes", _original.TypeId))
            Types.Add(new LookupOption(t.Id, Label(t)));
        Lawyers.Clear();
        // This null-id entry is always first, which the loaders rely on.
        Lawyers.Add(new StaffPick(null, T("Common_None")));
        foreach (var l in await _staff.GetOptionsAsync(_original.AttendingLawyerId))
            Lawyers.Add(new StaffPick(l.Id, l.Name));
    }

    private async Task LoadCircuitsAsync()
    {
        Circuits.Clear();
        if (Court is null) return;
        // Only circuits whose ParentId equals the chosen court are kept, and the list stays empty
        // when no court is picked.
        foreach (var c in await _lookups.GetSelectableItemsAsync("Circuits", _original.CircuitId, Court.Id))
            if (c.ParentId == Court.Id) Circuits.Add(new LookupOption(c.Id, Label(c)));
    }

    /// <summary>محكمة/دائرة الحصة تُعبأ تلقائيًا من المرحلة الحالية في القضية.</summary>
    private async Task PrefillFromCaseAsync()
    {
        // Nothing changes when no case is picked or the case has no current stage. If the stage's
        // court is missing from Courts, Court becomes null and the circuit list stays empty.
        if (Case is null) return;
        var detail = await _cases.GetAsync(Case.Id);
        if (detail?.CurrentStage is not { } stage) return;
        _loading = true;
        Court = Courts.FirstOrDefault(c => c.Id == stage.CourtId);
        await LoadCircuitsAsync();
        Circuit = Circuits.FirstOrDefault(c => c.Id == stage.CircuitId);
        _loading = false;
    }

    [RelayCommand]
    private Task SaveAsync() => RunAsync(async () =>
    {
        // Checks run in order: custom fields, then case, then date and time, and the first failure
        // stops the save.
        if (HasInvalidInput(CustomFieldsForm.Fields)) return;
        if (Case is null) { ErrorMessage = T("Err_CaseRequired"); return; }
        if (TimeText.Combine(Date, Time) is not { } when)
        { ErrorMessage = T(Date is null ? "Err_SessionDateRequired" : "Err_TimeFormat"); return; }
        var item = new CourtSession
        {
            Id = _original.Id,
            CaseId = Case.Id,
            Date = when,
            CourtId = Court?.Id,
            CircuitId = Circuit?.Id,
            TypeId = Type?.Id,
            AttendingLawyerId = Lawyer?.Id,
            Notes = Notes,
            Outcome = _original.Outcome,
            NextSessionDate = _original.NextSessionDate,
            CustomFields = CustomFieldsForm.Collect(_original.CustomFields),
        };
        // Saved is raised only when Check accepts the service result. Otherwise the editor stays
        // open.
        if (IsNew ? Check(await _sessions.CreateAsync(item)) : Check(await _sessions.UpdateAsync(item)))
            Saved?.Invoke(this, EventArgs.Empty);
    });

    [RelayCommand]
    private void Cancel() => Cancelled?.Invoke(this, EventArgs.Empty);

    partial void OnCaseChanged(CaseOption? value)
    {
        // Prefill applies only to new hearings and never during a load, so an edit keeps its
        // stored court.
        if (_loading || !IsNew) return;
        RunAsync(PrefillFromCaseAsync);
    }

    partial void OnCourtChanged(LookupOption? value)
    {
        if (_loading) return;
        // The circuit is cleared after reloading because the previous choice belonged to the old
        // court.
        RunAsync(async () => { await LoadCircuitsAsync(); Circuit = null; });
    }
}
