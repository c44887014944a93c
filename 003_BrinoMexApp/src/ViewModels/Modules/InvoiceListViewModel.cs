/*
 * Lists invoices for the current search and filters and shows how many there are and the summed
 * remaining amount. A change to any filter property starts a reload through RunAsync. The
 * exception is while LoadAsync is filling the filter choices, which _initializing guards. The
 * commands navigate through the host to the form or the detail, or export the rows currently
 * shown.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using BrinoMex.App.Services;
using BrinoMex.App.ViewModels.Settings;
using BrinoMex.Core.Clients;
using BrinoMex.Core.Export;
using BrinoMex.Core.Finance;
using BrinoMex.Core.Security;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BrinoMex.App.ViewModels.Modules;

/// <summary>A status entry of the filter; a null <see cref="Status"/> with Overdue shows all overdue ones.</summary>
public sealed record InvoiceStatusOption(InvoicePaymentStatus? Status, bool Overdue, string Name)
{
    /// <summary>
    /// Returns the translated name, so a control that shows the item through ToString displays the
    /// name.
    /// </summary>
    public override string ToString() => Name;
}

/// <summary>Invoice list — one row per invoice with number, date, status and amounts.</summary>
public sealed partial class InvoiceListViewModel : ViewModelBase, ISubPage
{
    private readonly InvoicesPageViewModel _host;
    private readonly IInvoiceService _invoices;
    private readonly IClientService _clients;
    private readonly IAuthorizationService _authz;
    private readonly ExportHelper _export;
    /// <summary>
    /// True while LoadAsync sets the default filters. It stops their change handlers from
    /// reloading, so only one reload runs.
    /// </summary>
    private bool _initializing;

    public InvoiceListViewModel(UiContext ui, InvoicesPageViewModel host, IInvoiceService invoices, IClientService clients,
        IAuthorizationService authz, ExportHelper export) : base(ui)
    {
        _host = host;
        _invoices = invoices;
        _clients = clients;
        _authz = authz;
        _export = export;
    }

    public ObservableCollection<InvoiceRow> Rows { get; } = [];
    public ObservableCollection<InvoiceStatusOption> StatusOptions { get; } = [];
    public ObservableCollection<LookupOption> ClientOptions { get; } = [];

    [ObservableProperty] private string _search = "";
    /// <summary>
    /// Stays null until LoadAsync assigns it, which is why ReloadAsync reads it with null checks.
    /// </summary>
    [ObservableProperty] private InvoiceStatusOption _statusFilter = default!;
    [ObservableProperty] private LookupOption _clientFilter = default!;
    [ObservableProperty] private bool _includeArchived;
    [ObservableProperty] private int _count;
    [ObservableProperty] private string _remainingTotal = "";

    /// <summary>
    /// Asks the authorization service again on every read.
    /// </summary>
    public bool CanCreate => _authz.Can("invoices", "create");

    partial void OnSearchChanged(string value) => Reload();
    partial void OnStatusFilterChanged(InvoiceStatusOption value) => Reload();
    partial void OnClientFilterChanged(LookupOption value) => Reload();
    partial void OnIncludeArchivedChanged(bool value) => Reload();

    private void Reload()
    {
        // Change handlers cannot await, so the reload is handed to RunAsync.
        if (!_initializing) RunAsync(ReloadAsync);
    }

    public async Task LoadAsync()
    {
        _initializing = true;

        StatusOptions.Clear();
        StatusOptions.Add(new InvoiceStatusOption(null, false, T("Cases_AllStatuses")));
        foreach (var s in Enum.GetValues<InvoicePaymentStatus>())
            StatusOptions.Add(new InvoiceStatusOption(s, false, T("InvoiceStatus_" + s)));
        // The overdue choice has no status and Overdue set to true, so the query sends a null
        // Status and OverdueOnly true.
        StatusOptions.Add(new InvoiceStatusOption(null, true, T("InvoiceStatus_Overdue")));

        ClientOptions.Clear();
        // Guid.Empty stands for all clients; ReloadAsync turns it into a null ClientId.
        ClientOptions.Add(new LookupOption(Guid.Empty, T("Cases_AllClients")));
        foreach (var c in await _clients.GetOptionsAsync()) ClientOptions.Add(new LookupOption(c.Id, c.ToString()));

        StatusFilter = StatusOptions[0];
        ClientFilter = ClientOptions[0];
        // Cleared only after both defaults are assigned, so their change handlers do not reload;
        // the explicit reload below then runs once.
        _initializing = false;
        await ReloadAsync();
    }

    private async Task ReloadAsync()
    {
        var isLatest = BeginReload();
        var entries = await _invoices.SearchAsync(new InvoiceQuery
        {
            Search = Search,
            Status = StatusFilter?.Status,
            OverdueOnly = StatusFilter?.Overdue ?? false,
            ClientId = ClientFilter is { } c && c.Id != Guid.Empty ? c.Id : null,
            IncludeArchived = IncludeArchived,
        });
        // Fetches client names on every reload; Build looks each row's client up in this map.
        var names = await _clients.GetNamesAsync();

        if (!isLatest()) return;
        // Rows are cleared and rebuilt rather than updated in place.
        Rows.Clear();
        foreach (var e in entries) Rows.Add(InvoiceRow.Build(e, names, T));

        Count = Rows.Count;
        // Sums Remaining over all returned entries. For example, entries with 100 and 250.50
        // remaining give Money.Format(350.50).
        RemainingTotal = Money.Format(entries.Sum(e => e.Remaining));
    }

    [RelayCommand]
    private Task AddAsync() => _host.ShowFormAsync(null);

    /// <summary>
    /// Opens the invoice of the row passed as the command parameter.
    /// </summary>
    [RelayCommand]
    private Task OpenAsync(InvoiceRow row) => _host.ShowDetailAsync(row.Invoice.Id);

    [RelayCommand]
    private Task ExportAsync() => RunAsync(async () =>
    {
        // Nine columns whose order must match the nine values built for each row below.
        ExportColumn[] columns =
        [
            new(T("Field_InvoiceNumber")), new(T("Field_IssueDate"), ExportKind.Date), new(T("Field_InvoiceDueDate"), ExportKind.Date),
            new(T("Field_Client")), new(T("Field_Case")), new(T("Invoices_Total"), ExportKind.Money),
            new(T("Invoices_Paid"), ExportKind.Money), new(T("Invoices_Remaining"), ExportKind.Money), new(T("Common_Status")),
        ];
        // Exports only the rows currently shown, so the active filters apply. Dates and amounts
        // are passed as raw values for their Date and Money columns, while the number and status
        // are passed as display text.
        await _export.ExportAsync(T("Nav_Invoices"), "BRINOMEX-invoices", columns, Rows.Select(r => new object?[]
        {
            r.Number, r.Invoice.IssueDate, r.Invoice.DueDate, r.ClientName, r.CaseNumber, r.Entry.Totals.Total,
            r.Entry.Paid, r.Entry.Remaining, r.StatusText,
        }).ToList());
    });
}
