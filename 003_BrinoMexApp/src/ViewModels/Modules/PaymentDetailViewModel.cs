/*
 * Loads one receipt by id and turns it into display rows: detail fields, custom field values, one
 * row per invoice allocation and audit history entries, plus a cancellation notice. LoadAsync has
 * to run before the commands are useful, because Print, CanEdit and CanCancel read Record and the
 * collections it fills. Cancelling reloads through the same method. Going back, editing and
 * opening a linked invoice are handed to the owning payments page or the app navigator. The second
 * class holds one editable invoice split and raises Changed whenever its amount text changes.
 */
using System.Collections.ObjectModel;
using BrinoMex.Core.Audit;
using BrinoMex.Core.Clients;
using BrinoMex.Core.Common;
using BrinoMex.Core.Configuration;
using BrinoMex.Core.CustomFields;
using BrinoMex.Core.Finance;
using BrinoMex.Core.Modules;
using BrinoMex.Core.Security;
using BrinoMex.App.Services;
using BrinoMex.App.Views.Dialogs;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BrinoMex.App.ViewModels.Modules;

/// <summary>
/// Lecture d'un reçu, toutes allocations aux factures et journal des changements confondus,
/// et son annulation.
/// </summary>
public sealed partial class PaymentDetailViewModel : ViewModelBase, ISubPage
{
    private readonly PaymentsPageViewModel host;
    private readonly Guid recordId;
    private readonly IPaymentService payments;
    private readonly IInvoiceService invoices;
    private readonly IClientService clients;
    private readonly ILookupService lookups;
    private readonly ICustomFieldService customFields;
    private readonly IAuditService audit;
    private readonly IAuthorizationService authz;
    private readonly IModuleService modules;
    private readonly IPrintService print;
    private readonly AppNavigator navigator;
    private readonly LocalizationService locale;

    /// <summary>
    /// Null until LoadAsync completes; CanEdit and CanCancel then evaluate to false.
    /// </summary>
    [ObservableProperty] private Receipt? _record;
    [ObservableProperty] private string _title = "";
    [ObservableProperty] private string? _info;

    public ObservableCollection<DetailField> Fields { get; } = new();
    public ObservableCollection<DetailField> CustomValues { get; } = new();
    public ObservableCollection<ReceiptAllocationRow> Allocations { get; } = new();
    public ObservableCollection<HistoryRow> ChangeLog { get; } = new();

    public bool CanEdit => Record is { IsCancelled: false } && authz.Can("payments", "edit");
    public bool CanCancel => Record is { IsCancelled: false } && authz.Can("payments", "delete");
    /// <summary>
    /// Needs both the invoices module and the view right; the same check decides whether LoadAsync
    /// fetches invoice numbers at all.
    /// </summary>
    public bool CanOpenInvoices => modules.IsAvailable("invoices") && authz.Can("invoices", "view");

    public PaymentDetailViewModel(UiContext ui, PaymentsPageViewModel host, Guid id, IPaymentService payments,
        IInvoiceService invoices, IClientService clients, ILookupService lookups, ICustomFieldService customFields,
        IAuditService audit, IAuthorizationService authz, IModuleService modules, IPrintService print,
        AppNavigator navigator, LocalizationService localization) : base(ui)
    {
        this.host = host;
        recordId = id;
        this.payments = payments;
        this.invoices = invoices;
        this.clients = clients;
        this.lookups = lookups;
        this.customFields = customFields;
        this.audit = audit;
        this.authz = authz;
        this.modules = modules;
        this.print = print;
        this.navigator = navigator;
        locale = localization;
    }

    public async Task LoadAsync()
    {
        // A missing receipt throws with a localised message instead of showing an empty page.
        Receipt r = await payments.GetAsync(recordId) ?? throw new InvalidOperationException(T("Err_NotFound"));
        // Picks the Arabic display names for the payment method lookup and the custom field
        // values.
        bool ar = locale.IsArabic;
        Record = r;
        Title = $"{T("Payments_Receipt")} {r.Number}";

        LookupItem? method = r.MethodId is { } mid ? await lookups.GetItemAsync("PaymentMethods", mid) : null;
        IReadOnlyDictionary<Guid, string> clientNames = await clients.GetNamesAsync();
        // Entries whose value is empty are dropped by HasValue. The unallocated row is given null
        // when the receipt is cancelled or fully allocated, so it only appears for an active
        // receipt with a non-zero remainder.
        DetailFields.Fill(Fields, new[]
        {
            new DetailField(T("Field_ReceiptNumber"), r.Number),
            new DetailField(T("Field_ReceiptDate"), r.Date.ToString("dd/MM/yyyy")),
            new DetailField(T("Field_Client"), clientNames.GetValueOrDefault(r.ClientId, "")),
            new DetailField(T("Field_Amount"), $"{Money.Format(r.Amount)} {T("Currency_Kwd")}"),
            new DetailField(T("Field_PaymentMethod"), method?.DisplayName(ar)),
            new DetailField(T("Field_Reference"), r.Reference),
            new DetailField(T("Field_Bank"), r.Bank),
            new DetailField(T("Payments_Unallocated"), r.IsCancelled || r.Unallocated == 0 ? null : Money.Format(r.Unallocated)),
            new DetailField(T("Field_Notes"), r.Notes),
        }.Where(f => f.HasValue));
        DetailFields.Fill(CustomValues, await DetailFields.CustomAsync(customFields, "payments", r.CustomFields, ar));

        // Les factures référencées n'existent plus forcément toutes (ex. client archivé).
        Allocations.Clear();
        // Archived invoices are included so that older allocations still resolve to a number.
        // Without the invoice rights no search is made, and every row shows the dash fallback.
        Dictionary<Guid, string> invoiceNumbers = CanOpenInvoices
            ? (await invoices.SearchAsync(new InvoiceQuery { ClientId = r.ClientId, IncludeArchived = true })).ToDictionary(e => e.Invoice.Id, e => e.Invoice.Number)
            : new Dictionary<Guid, string>();
        foreach (ReceiptAllocation a in r.Allocations)
        {
            // An allocation whose invoice is not in the dictionary is still listed, with its id
            // and amount but a dash for the number.
            Allocations.Add(new ReceiptAllocationRow(a.InvoiceId, invoiceNumbers.GetValueOrDefault(a.InvoiceId, "—"), Money.Format(a.Amount)));
        }

        ChangeLog.Clear();
        // History is looked up by the receipt id as a string.
        foreach (AuditEntry entry in await audit.ForEntityAsync(r.Id.ToString()))
        {
            ChangeLog.Add(new HistoryRow(entry.Timestamp.ToString("dd/MM/yyyy HH:mm"), entry.Username, entry.Details));
        }

        // Set only for cancelled receipts, and a missing reason shows as a dash; Print appends
        // this text.
        Info = r.IsCancelled
            ? Text.Format("Payments_CancelledInfo", DetailFields.Date(r.CancelledAt), r.CancelReason ?? "—")
            : null;
        // Both flags are computed from Record and authorization, and setting Record does not raise
        // them, so they are raised by hand once the cancellation state is known.
        OnPropertyChanged(nameof(CanEdit));
        OnPropertyChanged(nameof(CanCancel));
    }

    [RelayCommand] private Task BackAsync() => host.ShowListAsync();

    [RelayCommand] private Task EditAsync() => host.ShowFormAsync(recordId);

    [RelayCommand]
    private Task CancelReceiptAsync() => RunAsync(async () =>
    {
        // Prompt returns null when the dialog is dismissed; otherwise the single field's answer,
        // the reason, is at index 0.
        string[]? a = Dialogs.Prompt(T("Payments_CancelTitle"), Text.Format("Payments_CancelConfirm", Record?.Number ?? ""),
            new[] { new PromptField(T("Sessions_CancelReason"), PromptFieldKind.Multiline, true, null) }, T("Payments_Cancel"), null);
        if (a == null)
        {
            return;
        }
        OperationResult result = await payments.CancelAsync(recordId, a[0]);
        // The receipt is reloaded only after a successful cancel, which hides edit and cancel and
        // shows the cancellation notice.
        if (Check(result))
        {
            await LoadAsync();
        }
    });

    [RelayCommand]
    private Task OpenInvoiceAsync(ReceiptAllocationRow row)
        => navigator.OpenAsync<InvoicesPageViewModel>("invoices", page => page.ShowDetailAsync(row.InvoiceId));

    [RelayCommand]
    private void Print()
    {
        if (Record == null)
        {
            return;
        }
        // Reuses the already filtered Fields, so the printout has the same rows as the screen.
        PrintDocumentBuilder doc = print.NewDocument().Title(T("Payments_Receipt"), Record.Number)
            .Fields(Fields.Select(f => (f.Label, f.Value)));
        // The allocations grid is left out when the receipt has no allocations.
        if (Allocations.Count > 0)
        {
            doc.Section(T("Payments_Allocations")).Grid(new[] { T("Field_InvoiceNumber"), T("Field_Amount") }, Allocations.Select(a => (IReadOnlyList<string>)new[] { a.InvoiceNumber, a.Amount }));
        }

        if (Record.IsCancelled)
        {
            doc.Text(Info ?? "");
        }
        print.Preview(Title, doc);
    }
}

/// <summary>Ventilation d'un montant sur une facture, proposée lors de l'encaissement.</summary>
/// <param name="InvoiceId">Facture concernée.</param>
/// <param name="Number">Numéro à l'affichage.</param>
/// <param name="DateText">Date de la facture.</param>
/// <param name="Remaining">Reste à percevoir de la facture.</param>
public sealed partial class AllocationEdit : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    /// <summary>
    /// Kept as raw text; nothing here parses or checks it against Remaining.
    /// </summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private string _amount;

    public AllocationEdit(Guid invoiceId, string number, string dateText, decimal remaining)
    {
        InvoiceId = invoiceId;
        Number = number;
        DateText = dateText;
        Remaining = remaining;
        // Assigning the backing field directly means Changed is not raised during construction.
        _amount = "";
    }

    public Guid InvoiceId { get; }
    public string Number { get; }
    public string DateText { get; }
    public decimal Remaining { get; }
    public string RemainingText => Money.Format(Remaining);

    /// <summary>Provoqué quand le montant ventilé change.</summary>
    public event EventHandler? Changed;

    /// <summary>
    /// Runs after each change made through the generated Amount setter, so a listener can react to
    /// every edit.
    /// </summary>
    partial void OnAmountChanged(string value) => Changed?.Invoke(this, EventArgs.Empty);
}
