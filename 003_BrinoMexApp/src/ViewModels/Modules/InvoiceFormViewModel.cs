/*
 * Loads a draft invoice, or seeds a new one from the client and case passed in, and copies it into
 * editable properties and option lists: tax rates, clients, categories, the client's cases and
 * unbilled expenses. LoadAsync must run first; while it assigns fields, _loading stops the
 * client-change reload and the recalculation from firing half-way. Any later edit to a line, the
 * discount or the tax rate rebuilds an Invoice and asks FinanceLedger.Totals for the subtotal, tax
 * and total. Changing the client reloads its cases and billable expenses. SaveAsync checks custom
 * fields, the client and the amounts before saving the draft and handing control back to the host
 * page.
 */
using System.Collections.ObjectModel;
using BrinoMex.App.ViewModels.Settings;
using BrinoMex.Core.Cases;
using BrinoMex.Core.Clients;
using BrinoMex.Core.Configuration;
using BrinoMex.Core.CustomFields;
using BrinoMex.Core.Finance;
using BrinoMex.Core.Modules;
using BrinoMex.Core.Security;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BrinoMex.App.ViewModels.Modules;

/// <summary>
/// Create or edit a draft invoice. Totals are recalculated live through
/// the finance ledger. Expense lines are only offered for unbilled
/// entries of the chosen client.
/// </summary>
public sealed partial class InvoiceFormViewModel : ViewModelBase, ISubPage
{
    private readonly InvoicesPageViewModel host;
    /// <summary>
    /// Guid.Empty here marks a new invoice; otherwise it is the draft to load and edit.
    /// </summary>
    private readonly Guid id;
    /// <summary>
    /// Client and case to preselect on a new invoice; Guid.Empty means none was given.
    /// </summary>
    private readonly Guid newClient;
    private readonly Guid newCase;
    private readonly IInvoiceService invoices;
    private readonly IExpenseService expenses;
    private readonly ITaxService tax;
    private readonly ICaseService cases;
    private readonly IClientService clients;
    private readonly ILookupService lookups;
    private readonly ICustomFieldService customFields;
    private readonly IAuthorizationService authz;
    private readonly IModuleService modules;
    private readonly BrinoMex.App.Services.LocalizationService localization;

    /// <summary>
    /// Starts as an empty-id invoice so Build and LoadClientDataAsync can read it before loading;
    /// afterwards it is the loaded draft or the seeded new record, and its Id and custom fields are
    /// carried into each save.
    /// </summary>
    private Invoice _original = new() { Id = Guid.Empty };
    /// <summary>
    /// Tax settings are used both to fill the rate list and to compute totals.
    /// </summary>
    private TaxSettings _tax = new();
    /// <summary>
    /// True only while LoadAsync is assigning fields, so property-change handlers neither reload
    /// client data nor recalculate on partial state.
    /// </summary>
    private bool _loading;

    public InvoiceFormViewModel(UiContext ui, InvoicesPageViewModel host, Guid id, Guid clientId,
        Guid caseId, IInvoiceService invoices, IExpenseService expenses, ITaxService tax,
        ICaseService cases, IClientService clients, ILookupService lookups,
        ICustomFieldService customFields, IAuthorizationService authz, IModuleService modules,
        BrinoMex.App.Services.LocalizationService localization) : base(ui)
    {
        this.host = host;
        this.id = id;
        this.newClient = clientId;
        newCase = caseId;
        this.invoices = invoices;
        this.expenses = expenses;
        this.tax = tax;
        this.cases = cases;
        this.clients = clients;
        this.lookups = lookups;
        this.customFields = customFields;
        this.authz = authz;
        this.modules = modules;
        this.localization = localization;
    }

    public bool IsNew => id == Guid.Empty;
    public string FormTitle => T(
        IsNew ? "Invoices_AddTitle" : "Invoices_EditTitle");

    public ObservableCollection<CaseChoice> ClientOptions { get; } = [];
    public ObservableCollection<CaseChoice> CaseOptions { get; } = [];
    public ObservableCollection<LookupOption> Categories { get; } = [];
    public ObservableCollection<TaxRateOption> TaxRates { get; } = [];
    public ObservableCollection<InvoiceLineEdit> Lines { get; } = [];
    public ObservableCollection<BillableExpenseOption> BillableExpenses { get; } = [];
    public CustomFieldsFormViewModel CustomFieldsForm { get; } = new();

    [ObservableProperty] private CaseChoice? _client;
    [ObservableProperty] private CaseChoice? _case;
    [ObservableProperty] private LookupOption? _category;
    [ObservableProperty] private DateTime? _issueDate = DateTime.Today;
    [ObservableProperty] private DateTime? _dueDate;
    [ObservableProperty] private string? _discount;
    [ObservableProperty] private TaxRateOption? _taxRate;
    [ObservableProperty] private string? _notes;
    [ObservableProperty] private bool _taxEnabled;
    [ObservableProperty] private string subtotalText = "";
    [ObservableProperty] private string taxText = "";
    [ObservableProperty] private string totalText = "";
    [ObservableProperty] private bool _clientFixed;

    /// <summary>
    /// Cases are offered only when the module is available and the user may view cases; expenses
    /// follow the same rule.
    /// </summary>
    public bool CasesAvailable => modules.IsAvailable("cases") && authz.Can("cases", "view");
    private bool ExpensesAvailable =>
        modules.IsAvailable("expenses") && authz.Can("expenses", "view");

    /// <summary>
    /// Inactive lookup items still get a label, marked with a suffix, so a record that refers to
    /// one can show it.
    /// </summary>
    private string Label(LookupItem i) => i.IsActive
        ? i.DisplayName(localization.IsArabic)
        : i.DisplayName(localization.IsArabic) + " (" + T("Common_DisabledShort") + ")";

    public async Task LoadAsync()
    {
        _loading = true;
        if (!IsNew)
        {
            // Only drafts can be edited; a missing or issued invoice throws instead of loading.
            var entry = await invoices.GetAsync(id) ?? throw new InvalidOperationException(T("Err_NotFound"));
            if (entry.Invoice.State != InvoiceState.Draft)
                throw new InvalidOperationException(T("Err_InvoiceLocked"));
            _original = entry.Invoice;
        }
        else
        {
            _original = new Invoice
            {
                Id = Guid.Empty,
                ClientId = newClient,
                CaseId = newCase == Guid.Empty ? (Guid?)null : newCase,
            };
        }
        OnPropertyChanged(nameof(FormTitle));

        _tax = await tax.GetAsync();
        TaxEnabled = _tax.Enabled;
        TaxRates.Clear();
        // The null-id entry is always first, so TaxRates[0] is the "no tax" choice used as the
        // last fallback below.
        TaxRates.Add(new TaxRateOption(null, T("Invoices_NoTax")));
        // Only active rates are listed, with the percent in invariant "0.###" form: 15 shows as
        // "(15%)", 7.5 as "(7.5%)".
        foreach (var rate in _tax.Rates.Where(r => r.IsActive))
            TaxRates.Add(new TaxRateOption(rate.Id,
                rate.DisplayName(localization.IsArabic) + " ("
                + rate.Percent.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + "%)"));

        ClientOptions.Clear();
        foreach (var c in await clients.GetOptionsAsync(
                     _original.ClientId == Guid.Empty ? null : _original.ClientId))
            ClientOptions.Add(new CaseChoice(c.Id, c.ToString()));

        Categories.Clear();
        foreach (var c in await lookups.GetSelectableItemsAsync(
                     "InvoiceCategories", _original.CategoryId))
            Categories.Add(new LookupOption(c.Id, Label(c)));

        Client = ClientOptions.FirstOrDefault(c => c.Id == _original.ClientId);
        // The client cannot be changed when editing, or when the form was opened for a given
        // client.
        ClientFixed = !IsNew || newClient != Guid.Empty;
        Category = Categories.FirstOrDefault(c => c.Id == _original.CategoryId);
        IssueDate = IsNew ? DateTime.Today : _original.IssueDate;
        DueDate = _original.DueDate;
        // A zero discount is shown as an empty box; commas are removed from the formatted amount
        // before it becomes editable text.
        Discount = _original.Discount == 0 ? ""
            : Money.Format(_original.Discount).Replace(",", "");
        // A match on the stored rate id wins; the default rate and then the first entry are
        // reached only when that search finds nothing.
        TaxRate = TaxRates.FirstOrDefault(r => r.Id is not null && r.Id == _original.TaxRateId)
                  ?? (IsNew && _tax.Enabled
                      ? TaxRates.FirstOrDefault(r => r.Id == _tax.DefaultRate?.Id)
                      : null) ?? TaxRates[0];
        Notes = _original.Notes;

        Lines.Clear();
        // Quantities use invariant "0.###", so 2.5000 shows as "2.5" and 3 as "3".
        foreach (var l in _original.Lines)
            AddLine(new InvoiceLineEdit
            {
                Id = l.Id,
                ExpenseId = l.ExpenseId,
                Description = l.Description,
                Quantity = l.Quantity.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture),
                UnitPrice = Money.Format(l.UnitPrice).Replace(",", ""),
                Taxable = l.Taxable,
            });
        // A draft with no lines still opens with one blank line to type into.
        if (Lines.Count == 0)
            AddLine(new InvoiceLineEdit());
        // Cleared once all fields are set, so from here on line edits and selection changes
        // recalculate.
        _loading = false;

        await LoadClientDataAsync();
        // Stored custom field values are passed only for an existing invoice; a new one starts
        // from the definitions alone.
        CustomFieldsForm.Load(await customFields.GetDefinitionsAsync("invoices"),
            IsNew ? null : _original.CustomFields, localization.IsArabic, T("Common_DisabledShort"));
        // A single recalculation covers everything assigned while loading was suppressed.
        Recalculate();
    }

    /// <summary>
    /// Cases of the chosen client and its unbilled expenses change together
    /// with the client; the expense list leaves out entries already on this invoice.
    /// </summary>
    private async Task LoadClientDataAsync()
    {
        // During load, or before any case is chosen, the stored case is kept; otherwise the current
        // selection, "none" included, is kept if the new client's list contains it, else "none".
        Guid? keep = _loading || Case is null ? _original.CaseId : Case.Id;
        CaseOptions.Clear();
        CaseOptions.Add(new CaseChoice(null, T("Common_None")));
        BillableExpenses.Clear();
        // With no client there is only the "none" case and no billable expenses.
        if (Client?.Id is not { } cid)
        {
            Case = CaseOptions[0];
            return;
        }
        if (CasesAvailable)
            foreach (var c in await cases.SearchAsync(new CaseQuery { ClientId = cid }))
                CaseOptions.Add(new CaseChoice(c.Id, c.Number + " — " + c.Subject));
        Case = CaseOptions.FirstOrDefault(c => c.Id == keep) ?? CaseOptions[0];

        if (!ExpensesAvailable)
            return;
        // Expenses already on a line, saved or just added, are left out so one expense cannot be
        // billed twice on this invoice.
        var onInvoice = Lines.Where(l => l.ExpenseId is not null).Select(l => l.ExpenseId!.Value).ToHashSet();
        foreach (var e in await expenses.SearchAsync(
                     new ExpenseQuery { ClientId = cid, UnbilledOnly = true }))
            if (!onInvoice.Contains(e.Expense.Id))
                BillableExpenses.Add(new BillableExpenseOption(e.Expense.Id,
                    $"{e.Expense.Date:dd/MM/yyyy} · {Money.Format(e.Expense.Amount)} · {e.Expense.Description}",
                    e.Expense.Amount, e.Expense.Description ?? T("Nav_Expenses")));
    }

    partial void OnClientChanged(CaseChoice? value)
    {
        // Skipped during LoadAsync, which calls the reload itself once the form is filled.
        if (!_loading)
            RunAsync(LoadClientDataAsync);
    }

    partial void OnDiscountChanged(string? value) => Recalculate();

    partial void OnTaxRateChanged(TaxRateOption? value) => Recalculate();

    /// <summary>Adds the given line, or a blank one when the button gives none.</summary>
    [RelayCommand]
    private void AddLine(InvoiceLineEdit? line)
    {
        line ??= new InvoiceLineEdit();
        // Every line, loaded or added, recalculates the totals on any change.
        line.Changed += (_, _) => Recalculate();
        Lines.Add(line);
    }

    [RelayCommand]
    private void RemoveLine(InvoiceLineEdit line)
    {
        Lines.Remove(line);
        Recalculate();
        // Removing an expense line reloads client data so that expense is offered again.
        if (line.IsExpense)
            RunAsync(LoadClientDataAsync);
    }

    [RelayCommand]
    private void AddExpense(BillableExpenseOption option)
    {
        // An expense becomes one line with quantity 1 and its amount as unit price; it leaves the
        // offer list so it cannot be picked again.
        AddLine(new InvoiceLineEdit
        {
            ExpenseId = option.Id,
            Description = option.Description,
            Quantity = "1",
            UnitPrice = Money.Format(option.Amount).Replace(",", ""),
        });
        BillableExpenses.Remove(option);
        Recalculate();
    }

    /// <summary>Builds the record being edited. Null when a row or the
    /// discount is not yet parseable.</summary>
    private Invoice? Build()
    {
        var lines = new List<InvoiceLine>();
        foreach (var editor in Lines)
        {
            // One unparseable row makes the whole record unbuildable.
            if (!editor.TryBuild(out var line))
                return null;
            lines.Add(line);
        }
        decimal discount = 0;
        // A blank discount counts as 0; any other text must parse as money.
        if (!string.IsNullOrWhiteSpace(Discount) && !Money.TryParse(Discount, out discount))
            return null;

        return new Invoice
        {
            Id = _original.Id,
            ClientId = Client?.Id ?? Guid.Empty,
            CaseId = CasesAvailable ? Case?.Id : _original.CaseId,
            CategoryId = Category?.Id,
            IssueDate = IssueDate ?? DateTime.Today,
            DueDate = DueDate,
            Lines = lines,
            Discount = discount,
            TaxRateId = TaxEnabled ? TaxRate?.Id : null,
            Notes = Notes,
        };
    }

    private void Recalculate()
    {
        if (_loading)
            return;
        foreach (var editor in Lines)
            editor.AmountText = editor.TryBuild(out var line) ? Money.Format(line.Amount) : "—";

        var built = Build();
        if (built is null)
        {
            // Any invalid input blanks all three totals with a dash instead of showing partial
            // sums.
            SubtotalText = TaxText = TotalText = "—";
            return;
        }
        var totals = FinanceLedger.Totals(built, _tax);
        SubtotalText = Money.Format(totals.Subtotal);
        // The tax figure is left empty when the applied percent is zero.
        TaxText = totals.TaxPercent > 0 ? Money.Format(totals.Tax) : "";
        TotalText = Money.Format(totals.Total);
    }

    [RelayCommand]
    private Task SaveAsync() => RunAsync(async () =>
    {
        // Checks run in order: custom fields, then client, then amounts; the first failure stops
        // the save.
        if (HasInvalidInput(CustomFieldsForm.Fields))
            return;
        if (Client is null)
        {
            ErrorMessage = T("Err_ClientRequired");
            return;
        }
        var invoice = Build();
        if (invoice is null)
        {
            ErrorMessage = T("Err_AmountFormat");
            return;
        }
        invoice.CustomFields = CustomFieldsForm.Collect(_original.CustomFields);
        var result = await invoices.SaveDraftAsync(invoice);
        // On success the host opens the saved invoice by the returned id, which a new invoice only
        // gets from this save.
        if (Check(result))
            await host.ShowDetailAsync(result.Value.Id);
    });

    [RelayCommand]
    private Task CancelAsync() => IsNew ? host.ShowListAsync() : host.ShowDetailAsync(id);
}
