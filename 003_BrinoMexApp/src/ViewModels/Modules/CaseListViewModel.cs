/*
 * Shows a filterable list of legal cases and keeps it in step with the chosen filters. LoadAsync
 * fills each option list with an "all" entry followed by lookup, client and staff data, then picks
 * the default filters. Any later change to the search text, the archive flag or a filter runs a
 * fresh search through ReloadAsync, which rebuilds Rows with display names from CaseDisplay and
 * updates Count. Export writes the rows currently shown, and the add and open commands hand
 * navigation to the host page.
 */
using System.Collections.ObjectModel;
using BrinoMex.App.Services;
using BrinoMex.App.ViewModels.Settings;
using BrinoMex.Core.Cases;
using BrinoMex.Core.Clients;
using BrinoMex.Core.Configuration;
using BrinoMex.Core.Export;
using BrinoMex.Core.Security;
using BrinoMex.Core.Staff;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BrinoMex.App.ViewModels.Modules;

/// <summary>
/// قائمة القضايا مع تصفية متعددة المعايير (نوع، الحالة، الموكل، المحامي
/// المسؤول، المحكمة مشتقة من المرحلة، تصنيف مفتوح/مغلق، وأرشيف).
/// </summary>
public sealed partial class CaseListViewModel : ViewModelBase, ISubPage
{
    /// <summary>
    /// Host page that switches to the new-case form or a case's detail view; this list does no
    /// navigation itself.
    /// </summary>
    private readonly CasesPageViewModel _host;
    private readonly ICaseService _cases;
    private readonly ILookupService _lookups;
    private readonly IClientService _clients;
    private readonly IStaffService _staff;
    private readonly IAuthorizationService _authz;
    private readonly CaseDisplay _display;
    private readonly ExportHelper _export;
    private readonly LocalizationService _localization;
    /// <summary>
    /// True while LoadAsync assigns the default filters, so those six assignments do not each start
    /// their own reload.
    /// </summary>
    private bool _initializing;

    public CaseListViewModel(
        UiContext ui, CasesPageViewModel host, ICaseService cases, ILookupService lookups,
        IClientService clients, IStaffService staff, IAuthorizationService authz,
        CaseDisplay display, ExportHelper export, LocalizationService localization) : base(ui)
    {
        _host = host;
        _cases = cases;
        _lookups = lookups;
        _clients = clients;
        _staff = staff;
        _authz = authz;
        _display = display;
        _export = export;
        _localization = localization;
        Rows = [];
        StatusOptions = [];
        TypeOptions = [];
        CourtOptions = [];
        LawyerOptions = [];
        ClientOptions = [];
        OpenOptions = [];
        // Starting from an empty string means the search text put into each query is never null
        // before the user types.
        _search = "";
    }

    public ObservableCollection<CaseRow> Rows { get; }
    public ObservableCollection<LookupOption> StatusOptions { get; }
    public ObservableCollection<LookupOption> TypeOptions { get; }
    public ObservableCollection<LookupOption> CourtOptions { get; }
    public ObservableCollection<StaffPick> LawyerOptions { get; }
    public ObservableCollection<LookupOption> ClientOptions { get; }
    public ObservableCollection<OpenFilterOption> OpenOptions { get; }

    /// <summary>
    /// Checked against the authorization service on every read, not cached.
    /// </summary>
    public bool CanCreate => _authz.Can("cases", "create");

    [ObservableProperty] private string _search;
    [ObservableProperty] private bool _includeArchived;
    [ObservableProperty] private LookupOption? _statusFilter;
    [ObservableProperty] private LookupOption? _typeFilter;
    [ObservableProperty] private LookupOption? _courtFilter;
    [ObservableProperty] private StaffPick? _lawyerFilter;
    [ObservableProperty] private LookupOption? _clientFilter;
    [ObservableProperty] private OpenFilterOption? _openFilter;
    [ObservableProperty] private int _count;

    /// <summary>
    /// Every change, including each keystroke in the search box, starts a full search and rebuilds
    /// the list.
    /// </summary>
    partial void OnSearchChanged(string value) => Reload();
    partial void OnIncludeArchivedChanged(bool value) => Reload();
    partial void OnStatusFilterChanged(LookupOption? value) => Reload();
    partial void OnTypeFilterChanged(LookupOption? value) => Reload();
    partial void OnCourtFilterChanged(LookupOption? value) => Reload();
    partial void OnLawyerFilterChanged(StaffPick? value) => Reload();
    partial void OnClientFilterChanged(LookupOption? value) => Reload();
    partial void OnOpenFilterChanged(OpenFilterOption? value) => Reload();

    private void Reload()
    {
        // RunAsync is given the reload and is not awaited here, so the property setter returns
        // before the new rows arrive.
        if (!_initializing) RunAsync(ReloadAsync);
    }

    /// <summary>
    /// Guid.Empty marks the "all" entry that Fill puts first, so choosing it sends null, meaning no
    /// filter on that field; a null option also gives null.
    /// </summary>
    private static Guid? Id(LookupOption? o) => o is null || o.Id == Guid.Empty ? null : o.Id;

    public async Task LoadAsync()
    {
        // Raised before any filter is set and cleared only after all of them are set, so the
        // property change handlers skip their reloads in between.
        _initializing = true;
        var ar = _localization.IsArabic;
        Fill(StatusOptions, "Cases_AllStatuses",
            (await _lookups.GetItemsAsync("CaseStatuses", true)).Select(i =>
                new LookupOption(i.Id, i.DisplayName(ar))));
        Fill(TypeOptions, "Cases_AllTypes",
            (await _lookups.GetItemsAsync("CaseTypes", true)).Select(i =>
                new LookupOption(i.Id, i.DisplayName(ar))));
        Fill(CourtOptions, "Sessions_AllCourts",
            (await _lookups.GetItemsAsync("Courts", true)).Select(i =>
                new LookupOption(i.Id, i.DisplayName(ar))));
        Fill(ClientOptions, "Cases_AllClients",
            (await _clients.GetOptionsAsync()).Select(c => new LookupOption(c.Id, c.ToString())));
        // Lawyers use a null id for "all" rather than Guid.Empty, so ReloadAsync passes
        // LawyerFilter?.Id directly without going through Id.
        LawyerOptions.Clear();
        LawyerOptions.Add(new StaffPick(null, T("Sessions_AllLawyers")));
        foreach (var s in await _staff.GetOptionsAsync())
            LawyerOptions.Add(new StaffPick(s.Id, s.Name));

        OpenOptions.Clear();
        // A null Open value means no open/closed filter, true means open cases only and false
        // means closed cases only.
        OpenOptions.Add(new OpenFilterOption(null, T("Cases_OpenAndClosed")));
        OpenOptions.Add(new OpenFilterOption(true, T("Cases_OpenOnly")));
        OpenOptions.Add(new OpenFilterOption(false, T("Cases_ClosedOnly")));

        // Index 0 is always the "all" entry, because Fill and the lines above add it first.
        StatusFilter = StatusOptions[0];
        TypeFilter = TypeOptions[0];
        CourtFilter = CourtOptions[0];
        ClientFilter = ClientOptions[0];
        LawyerFilter = LawyerOptions[0];
        // Index 1 is "open only", so the list first shows open cases unless the user changes this
        // filter.
        OpenFilter = OpenOptions[1];
        _initializing = false;
        // The single reload that the suppressed handlers did not run.
        await ReloadAsync();

        void Fill(ObservableCollection<LookupOption> target, string allKey, IEnumerable<LookupOption> items)
        {
            target.Clear();
            target.Add(new LookupOption(Guid.Empty, T(allKey)));
            foreach (var item in items)
                target.Add(item);
        }
    }

    private async Task ReloadAsync()
    {
        var isLatest = BeginReload();
        // CaseDisplay is loaded again before every search, so each row is built from freshly
        // loaded names, statuses and types.
        await _display.LoadAsync();
        var rows = await _cases.SearchAsync(new CaseQuery
        {
            Search = Search,
            StatusId = Id(StatusFilter),
            TypeId = Id(TypeFilter),
            CourtId = Id(CourtFilter),
            ClientId = Id(ClientFilter),
            LawyerId = LawyerFilter?.Id,
            Open = OpenFilter?.Open,
            IncludeArchived = IncludeArchived
        });
        var built = new List<CaseRow>();
        foreach (var c in rows)
        {
            // A case with no status looks up Guid.Empty; when no status is found, status stays
            // null and the row gets an empty name and a null color.
            _display.Statuses.TryGetValue(c.StatusId ?? Guid.Empty, out var status);
            built.Add(new CaseRow(c,
                _display.ClientNames.GetValueOrDefault(c.ClientId, ""),
                _display.Name(_display.Types, c.TypeId),
                status?.DisplayName(_display.Arabic) ?? "",
                status?.Color,
                await _display.StaffNameAsync(c.ResponsibleLawyerId),
                _display.CourtText(c.CurrentStage)));
        }
        if (!isLatest()) return;
        Rows.Clear();
        foreach (var row in built)
            Rows.Add(row);
        // Count is set only after all rows are added, so it matches the rows that were just built.
        Count = Rows.Count;
    }

    [RelayCommand]
    private Task AddAsync() => _host.ShowFormAsync(null);

    [RelayCommand]
    private Task OpenAsync(CaseRow row) => _host.ShowDetailAsync(row.Case.Id);

    [RelayCommand]
    private Task ExportAsync() => RunAsync(async () =>
    {
        // The column order must match the order of values in each row array below; reordering one
        // without the other puts values under the wrong headers.
        var cols = new[]
        {
            new ExportColumn(T("Field_CaseNumber"), ExportKind.Text),
            new ExportColumn(T("Field_Subject"), ExportKind.Text),
            new ExportColumn(T("Field_Client"), ExportKind.Text),
            new ExportColumn(T("Field_CaseType"), ExportKind.Text),
            new ExportColumn(T("Field_CaseStatus"), ExportKind.Text),
            new ExportColumn(T("Field_ResponsibleLawyer"), ExportKind.Text),
            new ExportColumn(T("Field_Court"), ExportKind.Text),
            new ExportColumn(T("Field_AutomatedNumber"), ExportKind.Text),
            new ExportColumn(T("Field_OpenDate"), ExportKind.Date),
            new ExportColumn(T("Field_ClaimAmount"), ExportKind.Number)
        };
        // Only the rows currently in Rows are exported, so the active filters and search text
        // decide what goes into the spreadsheet.
        await _export.ExportAsync(T("Nav_Cases"), "BRINOMEX-cases", cols,
            Rows.Select(r => new object?[] { r.Number, r.Subject, r.ClientName, r.TypeName,
                r.StatusName, r.LawyerName, r.CourtText, r.AutomatedNumber, r.Case.OpenDate,
                r.Case.ClaimAmount }).ToList());
    });
}
