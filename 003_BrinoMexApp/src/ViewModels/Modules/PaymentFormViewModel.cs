/*
 * Backs the payment form. LoadAsync fetches the payment, or builds an empty one for a new payment,
 * and fills the client and method choices. It then copies the values into the bound properties and
 * loads one allocation row per open issued invoice of the chosen client, followed by the custom
 * fields. Changing the client reloads the rows, and changing the amount or any row recalculates
 * the allocated and unallocated totals. SaveAsync checks the input and joins the entered
 * allocations with the original allocations of invoices that have no row. It then creates or
 * updates the payment and returns to the host's detail page.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrinoMex.Core.Finance;

using BrinoMex.Core.Clients;
using BrinoMex.Core.Configuration;
using BrinoMex.Core.CustomFields;
using BrinoMex.Core.Modules;
using BrinoMex.Core.Security;

namespace BrinoMex.App.ViewModels.Modules;

public sealed partial class PaymentFormViewModel : ViewModelBase, ISubPage
{
    /// <summary>
    /// Navigation target after saving or cancelling.
    /// </summary>
    private readonly PaymentsPageViewModel _host;
    /// <summary>
    /// Guid.Empty means a new payment; any other value is the payment being edited.
    /// </summary>
    private readonly Guid _id;
    /// <summary>
    /// When not empty, this client is preselected and the client choice is locked.
    /// </summary>
    private readonly Guid _clientId;
    /// <summary>
    /// When not empty on a new payment, this invoice's row is prefilled with its full open amount.
    /// </summary>
    private readonly Guid _invoiceId;
    private readonly IPaymentService _payments;
    private readonly IInvoiceService _invoices;
    private readonly IClientService _clients;
    private readonly ILookupService _lookups;
    private readonly ICustomFieldService _customFields;
    private readonly IAuthorizationService _authz;
    private readonly IModuleService _modules;
    private readonly Services.LocalizationService _localization;

    public PaymentFormViewModel(UiContext ui, PaymentsPageViewModel host,
        Guid id, Guid clientId, Guid invoiceId,
        IPaymentService payments, IInvoiceService invoices, IClientService clients, ILookupService lookups,
        ICustomFieldService customFields, IAuthorizationService authz, IModuleService modules, Services.LocalizationService localization) : base(ui)
    {
        _host = host;
        _id = id;
        _clientId = clientId;
        _invoiceId = invoiceId;
        _payments = payments;
        _invoices = invoices;
        _clients = clients;
        _lookups = lookups;
        _customFields = customFields;
        _authz = authz;
        _modules = modules;
        _localization = localization;

        ClientOptions = new ObservableCollection<CaseChoice>();
        Methods = new ObservableCollection<Settings.LookupOption>();
        Allocations = new ObservableCollection<AllocationEdit>();
        CustomFieldsForm = new CustomFieldsFormViewModel();
        _date = DateTime.Today;
    }

    public bool IsNew => _id == Guid.Empty;

    /// <summary>
    /// Reads _original.Number, so the title is only correct after LoadAsync replaces _original and
    /// raises the change.
    /// </summary>
    public string FormTitle => IsNew ? T("Payments_AddTitle") : Text.Format("Payments_EditTitle", _original.Number);

    public ObservableCollection<CaseChoice> ClientOptions { get; }
    public ObservableCollection<Settings.LookupOption> Methods { get; }
    public ObservableCollection<AllocationEdit> Allocations { get; }
    public CustomFieldsFormViewModel CustomFieldsForm { get; }

    // ---------------------------
    // Fields
    // ---------------------------
    [ObservableProperty] private CaseChoice? _client;

    [ObservableProperty] private DateTime? _date;

    [ObservableProperty] private string? _amount;

    [ObservableProperty] private Settings.LookupOption? _method;

    [ObservableProperty] private string? _reference;

    [ObservableProperty] private string? _bank;

    [ObservableProperty] private string? _notes;

    [ObservableProperty] private bool _clientFixed;

    [ObservableProperty] private string _allocatedText = "";

    [ObservableProperty] private string _unallocatedText = "";

    /// <summary>
    /// Empty placeholder until LoadAsync runs, so FormTitle and the allocation code have a receipt
    /// to read.
    /// </summary>
    private Receipt _original = new() { Id = Guid.Empty };
    private bool _loading;

    /// <summary>
    /// When this is false no rows are built, so every original allocation is kept unchanged on
    /// save.
    /// </summary>
    private bool InvoicesAvailable => _modules.IsAvailable("invoices") && _authz.Can("invoices", "view");

    /// <summary>
    /// Inactive lookup items get the short disabled marker appended to their name.
    /// </summary>
    private string Label(LookupItem i) => !i.IsActive ? $"{i.DisplayName(_localization.IsArabic)} ({T("Common_DisabledShort")})" : i.DisplayName(_localization.IsArabic);

    public async Task LoadAsync()
    {
        // Stops the Client assignment below from starting its own invoice load; the load runs
        // explicitly once the fields are set.
        _loading = true;
        if (!IsNew)
        {
            // A missing payment stops loading with a localized not-found error.
            _original = await _payments.GetAsync(_id) ?? throw new InvalidOperationException(T("Err_NotFound"));
        }
        else
        {
            _original = new Receipt { Id = Guid.Empty, ClientId = _clientId };
        }

        OnPropertyChanged(nameof(FormTitle));

        // Clients
        ClientOptions.Clear();
        foreach (var c in await _clients.GetOptionsAsync(_original.ClientId == Guid.Empty ? null : _original.ClientId))
        {
            ClientOptions.Add(new CaseChoice(c.Id, c.ToString()));
        }

        // Methods
        Methods.Clear();
        foreach (var i in await _lookups.GetSelectableItemsAsync("PaymentMethods", _original.MethodId))
        {
            Methods.Add(new Settings.LookupOption(i.Id, Label(i)));
        }

        // Client
        Client = ClientOptions.FirstOrDefault(c => c.Id == _original.ClientId);
        // The client is locked when editing, or when the form was opened for a specific client.
        ClientFixed = !IsNew || _clientId != Guid.Empty;

        Date = IsNew ? DateTime.Today : _original.Date;
        // Commas are stripped from the formatted amount so the text box holds a plain number that
        // Money.TryParse reads back.
        Amount = IsNew ? "" : Money.Format(_original.Amount).Replace(",", "");
        // A new payment defaults to the first method; an edited payment whose method is not in the
        // list gets none.
        Method = Methods.FirstOrDefault(m => m.Id == _original.MethodId) ?? (IsNew ? Methods.FirstOrDefault() : null);
        Reference = _original.Reference;
        Bank = _original.Bank;
        Notes = _original.Notes;
        _loading = false;

        // Allocations need the client set first
        await LoadInvoicesAsync(_invoiceId == Guid.Empty ? null : _invoiceId);

        CustomFieldsForm.Load(await _customFields.GetDefinitionsAsync("payments"),
            IsNew ? null : _original.CustomFields, _localization.IsArabic, T("Common_DisabledShort"));
    }

    partial void OnClientChanged(CaseChoice? value)
    {
        if (!_loading)
        {
            // Rows depend on the client, so they are rebuilt; the task is discarded and RunAsync
            // handles it.
            _ = RunAsync(async () => await LoadInvoicesAsync());
        }
    }

    partial void OnAmountChanged(string? value)
    {
        // Runs on every change to the amount text, so the totals follow typing.
        Recalculate();
    }

    private async Task LoadInvoicesAsync(Guid? payInvoice = null)
    {
        Allocations.Clear();

        // Without a client, or without invoice access, the list stays empty but the totals are
        // still refreshed.
        if (Client?.Id is not { } clientId || !InvoicesAvailable)
        {
            Recalculate();
            return;
        }

        // Existing allocations of this payment (shown even for invoices now paid)
        var own = _original.Allocations.ToDictionary(a => a.InvoiceId, a => a.Amount);

        var entries = await _invoices.SearchAsync(new InvoiceQuery { ClientId = clientId });
        // Only issued invoices get rows, oldest issue date first.
        foreach (var e in entries.Where(e => e.Invoice.State == InvoiceState.Issued).OrderBy(e => e.Invoice.IssueDate))
        {
            var current = own.GetValueOrDefault(e.Invoice.Id);
            // Example: remaining 300 with 200 already allocated by this payment gives open 500,
            // and the row starts at 200.
            var open = Money.Round(e.Remaining + current); // the current allocation frees up when editing

            // Invoices with nothing left to pay get no row.
            if (open <= 0)
            {
                continue;
            }
            var row = new AllocationEdit(e.Invoice.Id, e.Invoice.Number, e.Invoice.IssueDate.ToString("dd/MM/yyyy"), open)
            {
                Amount = current > 0 ? Money.Format(current).Replace(",", "") : ""
            };
            row.Changed += (_, _) => Recalculate();
            Allocations.Add(row);

            // Only on a new payment: the row gets its full open amount, and a blank payment amount
            // is set to the same value.
            if (payInvoice == e.Invoice.Id && IsNew)
            {
                row.Amount = Money.Format(open).Replace(",", "");
                if (string.IsNullOrWhiteSpace(Amount))
                {
                    Amount = row.Amount;
                }
            }
        }

        // Refreshes the totals after the rows are rebuilt.
        Recalculate();
    }

    [RelayCommand]
    private void PayFull(AllocationEdit row)
    {
        // Fills the row with its full open amount, in the same comma-free format.
        row.Amount = Money.Format(row.Remaining).Replace(",", "");
    }

    private void Recalculate()
    {
        // Blank or unparsable rows count as zero. Example: amount 1000 with rows 400 and 250 gives
        // allocated 650 and unallocated 350. Unallocated is negative when the rows exceed the
        // amount, and a dash when the amount does not parse.
        var allocated = Allocations.Sum(a => Money.TryParse(a.Amount, out var v) ? v : 0m);
        AllocatedText = Money.Format(allocated);
        UnallocatedText = Money.TryParse(Amount, out var amt) ? Money.Format(amt - allocated) : "—";
    }

    [RelayCommand]
    private Task SaveAsync() => RunAsync(async () =>
    {
        // Invalid custom field input stops the save before any other check.
        if (HasInvalidInput(CustomFieldsForm.Fields))
        {
            return;
        }

        if (Client is null)
        {
            ErrorMessage = T("Err_ClientRequired");
            return;
        }

        if (!Money.TryParse(Amount, out var amount))
        {
            ErrorMessage = T("Err_AmountFormat");
            return;
        }

        // Entered allocations + those of invoices not displayed (they cannot be changed)
        var allocations = new List<ReceiptAllocation>();
        // Blank rows are skipped, a non-numeric row stops the save, and zero amounts are dropped.
        foreach (var a in Allocations.Where(a => !string.IsNullOrWhiteSpace(a.Amount)))
        {
            if (!Money.TryParse(a.Amount, out var v))
            {
                ErrorMessage = T("Err_AmountFormat");
                return;
            }
            if (v != 0)
            {
                allocations.Add(new ReceiptAllocation { InvoiceId = a.InvoiceId, Amount = v });
            }
        }
        // Includes rows left blank, so clearing a row removes its original allocation.
        var visible = Allocations.Select(a => a.InvoiceId).ToHashSet();
        // Original allocations of invoices with no row, such as invoices no longer issued or when
        // rows are unavailable, are kept as they were.
        allocations.AddRange(_original.Allocations.Where(a => !visible.Contains(a.InvoiceId)));

        var receipt = new Receipt
        {
            Id = _original.Id,
            ClientId = Client.Id!.Value,
            Date = Date ?? DateTime.Today,
            Amount = amount,
            MethodId = Method?.Id,
            Reference = Reference,
            Bank = Bank,
            Notes = Notes,
            Allocations = allocations,
            CustomFields = CustomFieldsForm.Collect(_original.CustomFields)
        };

        if (IsNew)
        {
            var result = await _payments.CreateAsync(receipt);
            // After a create, the detail page opens on the id returned by the service.
            if (Check(result))
            {
                await _host.ShowDetailAsync(result.Value!.Id);
            }
        }
        else
        {
            var result = await _payments.UpdateAsync(receipt);
            if (Check(result))
            {
                // An update reopens the detail page of the same payment.
                await _host.ShowDetailAsync(_id);
            }
        }
    });

    [RelayCommand]
    private Task CancelAsync()
    {
        // Cancelling a new payment returns to the list; cancelling an edit returns to that
        // payment's detail page.
        return IsNew ? _host.ShowListAsync() : _host.ShowDetailAsync(_id);
    }
}
