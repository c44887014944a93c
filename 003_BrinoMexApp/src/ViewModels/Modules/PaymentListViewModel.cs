/*
 * Fills a client filter list, then loads payment receipts that match the current search, client
 * and cancelled-filter settings into Rows, recomputing the count and the total of active receipts
 * on each load. Changes to the search, client or cancelled-filter properties each trigger a reload
 * through Reload. LoadAsync must run first to build ClientOptions, and its _initializing flag
 * keeps property changes from reloading before it does. Add and open actions are handed to the
 * owning host, and export writes the visible rows with typed columns.
 */
using System.Collections.ObjectModel;
using BrinoMex.App.Services;
using BrinoMex.App.ViewModels.Settings;
using BrinoMex.Core.Clients;
using BrinoMex.Core.Configuration;
using BrinoMex.Core.Export;
using BrinoMex.Core.Finance;
using BrinoMex.Core.Security;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BrinoMex.App.ViewModels.Modules;

/// <summary>Payments landing table; owned by <see cref="PaymentsPageViewModel"/>.</summary>
public sealed partial class PaymentListViewModel : ViewModelBase, ISubPage
{
    private readonly PaymentsPageViewModel _host;
    private readonly IPaymentService _payments;
    private readonly IClientService _clients;
    private readonly ILookupService _lookups;
    private readonly IAuthorizationService _authz;
    private readonly ExportHelper _export;
    private readonly LocalizationService _localization;

    /// <summary>
    /// True only inside LoadAsync's option rebuild, so assigning ClientFilter there does not start
    /// a reload ahead of the explicit one at its end.
    /// </summary>
    private bool _initializing;

    public PaymentListViewModel(UiContext ui, PaymentsPageViewModel host, IPaymentService payments,
        IClientService clients, ILookupService lookups, IAuthorizationService authz, ExportHelper export,
        LocalizationService localization) : base(ui)
    {
        _host = host; _payments = payments; _clients = clients; _lookups = lookups; _authz = authz;
        _export = export; _localization = localization;
    }

    public ObservableCollection<ReceiptRow> Rows { get; } = [];
    public ObservableCollection<LookupOption> ClientOptions { get; } = [];

    public bool CanCreate => _authz.Can("payments", "create");

    [ObservableProperty] private string _search = "";
    [ObservableProperty] private LookupOption? _clientFilter;
    [ObservableProperty] private bool _includeCancelled = true;
    [ObservableProperty] private int _count;
    [ObservableProperty] private string _totalText = "";

    partial void OnSearchChanged(string value) => Reload();
    partial void OnClientFilterChanged(LookupOption? value) => Reload();
    partial void OnIncludeCancelledChanged(bool value) => Reload();

    private void Reload()
    {
        // The reload is started through RunAsync and not awaited, so a property setter returns
        // before the rows change.
        if (!_initializing)
            RunAsync(ReloadAsync);
    }

    public async Task LoadAsync()
    {
        _initializing = true;
        ClientOptions.Clear();
        // The Guid.Empty entry stands for all clients, and ReloadAsync turns it into a null
        // ClientId.
        ClientOptions.Add(new LookupOption(Guid.Empty, T("Cases_AllClients")));
        foreach (var client in await _clients.GetOptionsAsync())
            ClientOptions.Add(new LookupOption(client.Id, client.ToString()));
        // This assignment raises OnClientFilterChanged, but Reload skips it because _initializing
        // is still true.
        ClientFilter = ClientOptions[0];
        _initializing = false;
        await ReloadAsync();
    }

    private async Task ReloadAsync()
    {
        var isLatest = BeginReload();
        var receipts = await _payments.SearchAsync(new PaymentQuery
        {
            Search = Search,
            ClientId = ClientFilter is { } filter && filter.Id != Guid.Empty ? filter.Id : null,
            IncludeCancelled = IncludeCancelled
        });
        var rows = await ReceiptRow.BuildAsync(receipts, _lookups, await _clients.GetNamesAsync(), _localization.IsArabic);

        if (!isLatest()) return;
        Rows.Clear();
        foreach (var row in rows) Rows.Add(row);
        // Count includes cancelled rows when they are shown, but the total sums active receipts
        // only. For example, an active receipt of 100 and a cancelled one of 50 give a Count of 2
        // and a total of 100.
        Count = Rows.Count;
        TotalText = Money.Format(receipts.Where(r => !r.IsCancelled).Sum(r => r.Amount));
    }

    [RelayCommand] private Task AddAsync() => _host.ShowFormAsync(null);
    /// <summary>
    /// Only the receipt's Id is passed, so the host opens the detail view for that receipt.
    /// </summary>
    [RelayCommand] private Task OpenAsync(ReceiptRow row) => _host.ShowDetailAsync(row.Receipt.Id);

    [RelayCommand]
    private Task ExportAsync() => RunAsync(async () =>
    {
        // The columns are listed in the same order as the values in each exported row array below.
        var columns = new[]
        {
            new ExportColumn(T("Field_ReceiptNumber")), new ExportColumn(T("Field_ReceiptDate"), ExportKind.Date),
            new ExportColumn(T("Field_Client")), new ExportColumn(T("Field_Amount"), ExportKind.Money),
            new ExportColumn(T("Field_PaymentMethod")), new ExportColumn(T("Field_Reference")),
            new ExportColumn(T("Payments_Unallocated"), ExportKind.Money), new ExportColumn(T("Common_Status"))
        };
        await _export.ExportAsync(T("Nav_Payments"), "BRINOMEX-receipts", columns, Rows.Select(r => (object[])
        [
            r.Number, r.Receipt.Date, r.ClientName, r.Receipt.Amount, r.MethodName, r.Reference,
            r.IsCancelled ? 0m : r.Receipt.Unallocated, T(r.IsCancelled ? "Payments_Cancelled" : "Common_Active")
        ]).ToList());
    });
}

/// <summary>Row for receipt allocations.</summary>
public sealed record ReceiptAllocationRow(Guid InvoiceId, string InvoiceNumber, string Amount);
