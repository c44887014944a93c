/*
 * Loads the contracts that match the filter properties into Rows and turns each ContractEntry into
 * a ContractRow with a resolved client name, a localized type name and localized status text.
 * LoadAsync fills the status and client pickers and selects their "all" entries while
 * _initializing is set, so the change handlers skip reloading until a single explicit reload at
 * the end. After that, every change to the search text, status, client or archive flag reloads the
 * list. Rows is the state the commands share: export writes exactly the rows currently shown, and
 * open passes a row's contract id to the host page.
 */
using System.Collections.ObjectModel;
using BrinoMex.App.Services;
using BrinoMex.App.ViewModels.Settings;
using BrinoMex.Core.Clients;
using BrinoMex.Core.Common;
using BrinoMex.Core.Configuration;
using BrinoMex.Core.Export;
using BrinoMex.Core.Finance;
using BrinoMex.Core.Security;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BrinoMex.App.ViewModels.Modules;

/// <summary>
/// A contract as the contracts table shows it — the aggregate's payment status
/// (paid / remaining) next to the agreement terms, so the desk never opens a
/// contract to answer "how much is left to collect".
/// </summary>
public sealed class ContractRow
{
    /// <summary>
    /// Entry carries the computed payment figures (Status, Paid, Remaining) next to the contract,
    /// and the pass-through properties below read them on each binding.
    /// </summary>
    public required ContractEntry Entry { get; init; }
    public Contract Contract => Entry.Contract;

    public string ClientName { get; init; } = "";
    public string TypeName { get; init; } = "";
    public string StatusText { get; init; } = "";

    public string Number => Contract.Number;
    public string Title => Contract.Title;
    public ContractStatus Status => Entry.Status;
    public string StartText => Contract.StartDate.ToString("dd/MM/yyyy");
    /// <summary>
    /// A contract with no end date shows an empty cell instead of a date.
    /// </summary>
    public string EndText => Contract.EndDate?.ToString("dd/MM/yyyy") ?? "";
    public string FeesText => Money.Format(Contract.TotalFees);
    public string RemainingText => Money.Format(Entry.Remaining);
    public bool IsArchived => Contract.IsArchived;

    /// <summary>Resolves lookup and client references once, so the builder is testable without a window.</summary>
    public static async Task<List<ContractRow>> BuildAsync(
        IEnumerable<ContractEntry> entries,
        ILookupService lookups,
        IReadOnlyDictionary<Guid, string> clientNames,
        Func<string, string> t, bool arabic)
    {
        // Contract types are fetched once per build and keyed by Id, so each row resolves its type
        // with a dictionary lookup. Duplicate Ids would make ToDictionary throw.
        var types = (await lookups.GetItemsAsync("ContractTypes", true)).ToDictionary(i => i.Id);

        // An unknown client, or a missing or unknown type, gives an empty name. The status key is
        // "ContractStatus_" plus the enum member's name, the same key LoadAsync uses for the
        // status picker.
        return entries.Select(e => new ContractRow
        {
            Entry = e,
            ClientName = clientNames.GetValueOrDefault(e.Contract.ClientId, ""),
            TypeName = e.Contract.TypeId is { } typeId && types.TryGetValue(typeId, out var lv)
                ? lv.DisplayName(arabic) : "",
            StatusText = t("ContractStatus_" + e.Status),
        }).ToList();
    }
}

public sealed partial class ContractListViewModel : ViewModelBase, ISubPage
{
    private readonly ContractsPageViewModel _host;
    private readonly IContractService _contracts;
    private readonly IClientService _clients;
    private readonly ILookupService _lookups;
    private readonly IAuthorizationService _authz;
    private readonly ExportHelper _export;
    private readonly LocalizationService _localization;
    /// <summary>
    /// True only while LoadAsync sets the default filters, so those assignments don't each start a
    /// reload.
    /// </summary>
    private bool _initializing;

    public ContractListViewModel(
        UiContext ui,
        ContractsPageViewModel host,
        IContractService contracts,
        IClientService clients,
        ILookupService lookups,
        IAuthorizationService authz,
        ExportHelper export,
        LocalizationService localization) : base(ui)
    {
        _host = host;
        _contracts = contracts;
        _clients = clients;
        _lookups = lookups;
        _authz = authz;
        _export = export;
        _localization = localization;
    }

    public ObservableCollection<ContractRow> Rows { get; } = [];
    public ObservableCollection<ContractStatusOption> StatusOptions { get; } = [];
    public ObservableCollection<LookupOption> ClientOptions { get; } = [];

    [ObservableProperty] private string _search = "";
    [ObservableProperty] private ContractStatusOption? _statusFilter;
    [ObservableProperty] private LookupOption? _clientFilter;
    [ObservableProperty] private bool _includeArchived;
    [ObservableProperty] private int _count;

    /// <summary>
    /// Read on each access and never raised as a property change, so it reflects permissions at the
    /// time the view binds.
    /// </summary>
    public bool CanCreate => _authz.Can("contracts", "create");

    partial void OnSearchChanged(string value) => Reload();
    partial void OnStatusFilterChanged(ContractStatusOption? value) => Reload();
    partial void OnClientFilterChanged(LookupOption? value) => Reload();
    partial void OnIncludeArchivedChanged(bool value) => Reload();

    /// <summary>
    /// Every filter setter routes through here, so each change triggers one full requery.
    /// </summary>
    private void Reload()
    {
        if (_initializing) return;
        RunAsync(ReloadAsync);
    }

    public async Task LoadAsync()
    {
        _initializing = true;

        StatusOptions.Clear();
        // A null status stands for "all statuses" and is passed through as no status restriction.
        StatusOptions.Add(new ContractStatusOption(null, T("Cases_AllStatuses")));
        foreach (ContractStatus s in Enum.GetValues<ContractStatus>())
        {
            StatusOptions.Add(new ContractStatusOption(s, T("ContractStatus_" + s)));
        }

        ClientOptions.Clear();
        // Guid.Empty marks "all clients"; ReloadAsync turns it into a null ClientId.
        ClientOptions.Add(new LookupOption(Guid.Empty, T("Cases_AllClients")));
        foreach (ClientOption c in await _clients.GetOptionsAsync())
        {
            ClientOptions.Add(new LookupOption(c.Id, c.ToString()!));
        }

        // These assignments fire OnStatusFilterChanged and OnClientFilterChanged, which return
        // early because _initializing is still true.
        StatusFilter = StatusOptions[0];
        ClientFilter = ClientOptions[0];

        _initializing = false;
        await ReloadAsync();
    }

    private async Task ReloadAsync()
    {
        var isLatest = BeginReload();
        // A null ClientFilter or the Guid.Empty "all" entry both send a null ClientId, so the
        // search covers every client.
        var entries = await _contracts.SearchAsync(new ContractQuery
        {
            Search = Search,
            Status = StatusFilter?.Status,
            ClientId = ClientFilter is { Id: var id } && id != Guid.Empty ? id : null,
            IncludeArchived = IncludeArchived
        });

        // Client names are fetched again on every reload, so renamed clients show up without
        // restarting the page.
        var rows = await ContractRow.BuildAsync(
            entries,
            _lookups,
            await _clients.GetNamesAsync(),
            T,
            _localization.IsArabic);

        if (!isLatest()) return;
        // The bound collection is cleared and refilled in place because Rows is get-only. Count is
        // set afterwards to the new total.
        Rows.Clear();
        foreach (ContractRow r in rows) Rows.Add(r);
        Count = Rows.Count;
    }

    [RelayCommand]
    private Task AddAsync() => _host.ShowFormAsync(null);

    [RelayCommand]
    private Task OpenAsync(ContractRow row) => _host.ShowDetailAsync(row.Contract.Id);

    [RelayCommand]
    private Task ExportAsync() => RunAsync(async () =>
    {
        // The column order must match the value order in each row array below; adding a column
        // means adding a value at the same position.
        var columns = new[]
        {
            new ExportColumn(T("Field_ContractNumber"), ExportKind.Text),
            new ExportColumn(T("Field_Title"), ExportKind.Text),
            new ExportColumn(T("Field_Client"), ExportKind.Text),
            new ExportColumn(T("Field_ContractType"), ExportKind.Text),
            new ExportColumn(T("Field_StartDate"), ExportKind.Date),
            new ExportColumn(T("Field_EndDate"), ExportKind.Date),
            new ExportColumn(T("Field_TotalFees"), ExportKind.Money),
            new ExportColumn(T("Invoices_Paid"), ExportKind.Money),
            new ExportColumn(T("Invoices_Remaining"), ExportKind.Money),
            new ExportColumn(T("Common_Status"), ExportKind.Text)
        };

        // Raw dates and decimals go out instead of the display strings, so the Date and Money
        // column kinds control formatting. Only the currently filtered Rows are exported.
        await _export.ExportAsync(T("Nav_Contracts"), "BRINOMEX-contracts", columns,
            Rows.Select(r => (object?[])
            [
                r.Number, r.Title, r.ClientName, r.TypeName,
                r.Contract.StartDate, r.Contract.EndDate,
                r.Contract.TotalFees, r.Entry.Paid, r.Entry.Remaining, r.StatusText
            ]).ToList());
    });
}
