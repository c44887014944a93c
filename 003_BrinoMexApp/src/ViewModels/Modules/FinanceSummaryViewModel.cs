/*
 * Loads a finance summary for one client or one case and offers commands that open the matching
 * module pages. LoadAsync stores the scope and the read-only flag, announces the recomputed
 * permission flags, then runs ReloadAsync through RunAsync. ReloadAsync refills each list only
 * when its module is enabled and viewable, and gathers the matching totals into Balances. The Open
 * commands show a clicked row's detail in its module page. The Add commands open a blank form in
 * that page, prefilled with the current client and case.
 */
using BrinoMex.App.Services;
using BrinoMex.Core.Common;
using BrinoMex.Core.Clients;
using BrinoMex.Core.Configuration;
using BrinoMex.Core.Finance;
using BrinoMex.Core.Staff;
using BrinoMex.Core.Security;
using BrinoMex.Core.Modules;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;

namespace BrinoMex.App.ViewModels.Modules;

public sealed partial class FinanceSummaryViewModel : ViewModelBase
{
    private readonly IContractService _contracts;
    private readonly IInvoiceService _invoices;
    private readonly IPaymentService _payments;
    private readonly IExpenseService _expenses;
    private readonly IClientService _clients;
    private readonly ILookupService _lookups;
    private readonly IStaffService _staff;
    private readonly IAuthorizationService _authz;
    private readonly IModuleService _modules;
    private readonly AppNavigator _navigator;
    private readonly LocalizationService _localization;
    /// <summary>
    /// _caseClientId is used only as the fallback client for new contracts, invoices and receipts,
    /// through Client.
    /// </summary>
    private Guid? _clientId, _caseId, _caseClientId;
    private bool _readOnly;

    public FinanceSummaryViewModel(UiContext ui, IContractService contracts, IInvoiceService invoices,
        IPaymentService payments, IExpenseService expenses, IClientService clients, ILookupService lookups,
        IStaffService staff, IAuthorizationService authz, IModuleService modules, AppNavigator navigator,
        LocalizationService localization) : base(ui)
    {
        _contracts = contracts; _invoices = invoices; _payments = payments; _expenses = expenses; _clients = clients; _lookups = lookups;
        _staff = staff; _authz = authz; _modules = modules; _navigator = navigator; _localization = localization;
        Contracts = []; Invoices = []; Receipts = []; Expenses = []; Balances = [];
    }

    public ObservableCollection<ContractRow> Contracts { get; }
    public ObservableCollection<InvoiceRow> Invoices { get; }
    public ObservableCollection<ReceiptRow> Receipts { get; }
    public ObservableCollection<ExpenseRow> Expenses { get; }
    public ObservableCollection<DetailField> Balances { get; }

    /// <summary>
    /// A section counts as available only when its module is enabled and the user holds "view" on
    /// it; either check failing hides it.
    /// </summary>
    private bool Available(string module) => _modules.IsAvailable(module) && _authz.Can(module, "view");
    public bool ContractsAvailable => Available("contracts");
    public bool InvoicesAvailable => Available("invoices");
    /// <summary>
    /// Receipts also need _clientId itself, not the case's client, because the payment search and
    /// the credit lookup are scoped only by client. A summary opened for a case alone therefore
    /// shows no receipts.
    /// </summary>
    public bool ReceiptsAvailable => _clientId is not null && Available("payments");
    public bool ExpensesAvailable => Available("expenses");
    public bool AnyAvailable => ContractsAvailable || InvoicesAvailable || ReceiptsAvailable || ExpensesAvailable;
    public bool CanAddContract => ContractsAvailable && !_readOnly && _authz.Can("contracts", "create");
    public bool CanAddInvoice => InvoicesAvailable && !_readOnly && _authz.Can("invoices", "create");
    public bool CanAddReceipt => ReceiptsAvailable && !_readOnly && _authz.Can("payments", "create");
    public bool CanAddExpense => ExpensesAvailable && !_readOnly && _authz.Can("expenses", "create");

    public Task LoadAsync(Guid? clientId, Guid? caseId, Guid? caseClientId, bool readOnly)
    {
        _clientId = clientId; _caseId = caseId; _caseClientId = caseClientId; _readOnly = readOnly;
        // These properties are computed and never raise change notices on their own. They are
        // announced here, after the fields are set, so bindings re-read them for the new scope.
        foreach (var p in new[] { "ContractsAvailable", "InvoicesAvailable", "ReceiptsAvailable", "ExpensesAvailable",
            "AnyAvailable", "CanAddContract", "CanAddInvoice", "CanAddReceipt", "CanAddExpense" })
        {
            OnPropertyChanged(p);
        }

        return RunAsync(ReloadAsync);
    }

    private async Task ReloadAsync()
    {
        var ar = _localization.IsArabic;
        var names = await _clients.GetNamesAsync();
        // Every list is cleared even when its section is now unavailable, so rows from an earlier
        // scope never linger.
        Contracts.Clear(); Invoices.Clear(); Receipts.Clear(); Expenses.Clear();
        var balances = new List<DetailField>();

        if (ContractsAvailable)
        {
            foreach (var row in await ContractRow.BuildAsync(
                await _contracts.SearchAsync(new ContractQuery { ClientId = _clientId, CaseId = _caseId }),
                _lookups, names, T, ar)) Contracts.Add(row);
        }

        if (InvoicesAvailable)
        {
            var invoices = await _invoices.SearchAsync(new InvoiceQuery { ClientId = _clientId, CaseId = _caseId });
            foreach (var entry in invoices) Invoices.Add(InvoiceRow.Build(entry, names, T));
            // All invoices are listed, but only issued ones count toward the totals. For
            // example, issued totals of 100 and 50 with 30 paid give Invoiced 150, Paid 30, and
            // Remaining as the sum of each entry's Remaining.
            var valid = invoices.Where(e => e.Invoice.State == InvoiceState.Issued).ToList();
            balances.Add(new DetailField(T("Finance_Invoiced"), Money.Format(valid.Sum(e => e.Totals.Total))));
            balances.Add(new DetailField(T("Invoices_Paid"), Money.Format(valid.Sum(e => e.Paid))));
            balances.Add(new DetailField(T("Invoices_Remaining"), Money.Format(valid.Sum(e => e.Remaining))));
        }

        if (ReceiptsAvailable)
        {
            foreach (var row in await ReceiptRow.BuildAsync(
                await _payments.SearchAsync(new PaymentQuery { ClientId = _clientId }), _lookups, names, ar)) Receipts.Add(row);
            // The null-forgiving access relies on ReceiptsAvailable having already required a
            // non-null _clientId.
            balances.Add(new DetailField(T("Finance_Credit"), Money.Format(await _payments.GetClientCreditAsync(_clientId!.Value))));
        }

        if (ExpensesAvailable)
        {
            var expenses = await _expenses.SearchAsync(new ExpenseQuery { ClientId = _clientId, CaseId = _caseId });
            foreach (var row in await ExpenseRow.BuildAsync(expenses, _lookups, _staff, names, ar)) Expenses.Add(row);
            // Unlike invoices, the expense total sums every expense the search returns, with no
            // state filter.
            balances.Add(new DetailField(T("Finance_Expenses"), Money.Format(expenses.Sum(e => e.Expense.Amount))));
        }

        // Balances holds only the lines of the available sections, in the order invoiced, paid,
        // remaining, credit, expenses.
        DetailFields.Fill(Balances, balances);
    }

    /// <summary>
    /// Prefers the summary's own client and falls back to the case's client, so new records still
    /// get a client when the summary was opened for a case.
    /// </summary>
    private Guid? Client => _clientId ?? _caseClientId;

    [RelayCommand] private Task OpenContractAsync(ContractRow row) =>
        _navigator.OpenAsync<ContractsPageViewModel>("contracts", p => p.ShowDetailAsync(row.Contract.Id));

    [RelayCommand] private Task OpenInvoiceAsync(InvoiceRow row) =>
        _navigator.OpenAsync<InvoicesPageViewModel>("invoices", p => p.ShowDetailAsync(row.Invoice.Id));

    [RelayCommand] private Task OpenReceiptAsync(ReceiptRow row) =>
        _navigator.OpenAsync<PaymentsPageViewModel>("payments", p => p.ShowDetailAsync(row.Receipt.Id));

    [RelayCommand] private Task AddContractAsync() => _navigator.OpenAsync<ContractsPageViewModel>(
        "contracts", p => p.ShowFormAsync(null, Client, _caseId));

    [RelayCommand] private Task AddInvoiceAsync() => _navigator.OpenAsync<InvoicesPageViewModel>(
        "invoices", p => p.ShowFormAsync(null, Client, _caseId));

    [RelayCommand] private Task AddReceiptAsync() => _navigator.OpenAsync<PaymentsPageViewModel>(
        "payments", p => p.ShowFormAsync(null, Client));

    /// <summary>
    /// A new expense is tied to the case when there is one; the client is passed only when there is
    /// no case, never both.
    /// </summary>
    [RelayCommand] private Task AddExpenseAsync() => _navigator.OpenAsync<ExpensesPageViewModel>(
        "expenses", p => p.OpenNewAsync(_caseId, _caseId is null ? _clientId : null));
}
