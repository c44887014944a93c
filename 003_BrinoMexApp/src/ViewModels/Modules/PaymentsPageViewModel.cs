/*
 * Hosts the Payments module and turns receipts into list rows. Each Show method builds a new
 * sub-page through ActivatorUtilities, passing this host and any ids. It then hands the page to
 * ShowAsync, which makes it Current and loads it. The form maps each missing id to Guid.Empty,
 * because the page constructor takes plain Guids. ReceiptRow wraps a Receipt with display text,
 * resolving the client and payment method names from the lookups it is given.
 */
using BrinoMex.Core.Configuration;
using BrinoMex.Core.Finance;
using Microsoft.Extensions.DependencyInjection;

namespace BrinoMex.App.ViewModels.Modules;

/// <summary>
/// The Payments module's ViewModel: it owns the module's current page — receipt
/// list, receipt detail, or payment form — and runs whichever is on show.
/// </summary>
public sealed class PaymentsPageViewModel : ModuleHostViewModel
{
    /// <summary>
    /// This container builds every sub-page, so each Show call produces a new page instance.
    /// </summary>
    private readonly IServiceProvider _services;

    /// <summary>Creates the ViewModel.</summary>
    public PaymentsPageViewModel(UiContext ui, IServiceProvider services) : base(ui) => _services = services;
    /// <inheritdoc />
    public override string Title => T("Nav_Payments");

    /// <inheritdoc />
    public override Task LoadAsync() => ShowListAsync();

    /// <summary>Shows the receipt list.</summary>
    public Task ShowListAsync() => ShowAsync(ActivatorUtilities.CreateInstance<PaymentListViewModel>(_services, this));

    /// <summary>Shows one receipt.</summary>
    public Task ShowDetailAsync(Guid id) => ShowAsync(ActivatorUtilities.CreateInstance<PaymentDetailViewModel>(_services, this, id));

    /// <summary>Shows the receipt form — a new receipt, optionally against a client or an invoice.</summary>
    public Task ShowFormAsync(Guid? id, Guid? clientId = null, Guid? invoiceId = null) =>
        ShowAsync(ActivatorUtilities.CreateInstance<PaymentFormViewModel>(_services, this, id ?? Guid.Empty,
            clientId ?? Guid.Empty, invoiceId ?? Guid.Empty));
}

/// <summary>
/// One receipt as the list shows it. A receipt that has been cancelled is kept
/// rather than removed, and is dimmed.
/// </summary>
public sealed class ReceiptRow
{
    /// <summary>The receipt.</summary>
    public required Receipt Receipt { get; init; }
    /// <summary>Gets the number.</summary>
    public string Number => Receipt.Number;
    /// <summary>Gets the date as text.</summary>
    public string DateText => Receipt.Date.ToString("dd/MM/yyyy");
    /// <summary>Gets the localized text representation of the amount.</summary>
    public string AmountText => Money.Format(Receipt.Amount);
    /// <summary>Gets the localized text representation of the unallocated amount.</summary>
    public string UnallocatedText => Receipt.IsCancelled || Receipt.Unallocated == 0 ? "" : Money.Format(Receipt.Unallocated);
    /// <summary>Gets the reference associated with the operation.</summary>
    public string Reference => Receipt.Reference;
    /// <summary>Gets a value indicating whether the receipt is cancelled.</summary>
    public bool IsCancelled => Receipt.IsCancelled;
    /// <summary>Gets or initializes the client name displayed for the entity.</summary>
    public string ClientName { get; init; } = "";
    /// <summary>Gets or inits the MethodName.</summary>
    public string MethodName { get; init; } = "";

    /// <summary>
    /// Builds the list rows for the given receipts.
    /// </summary>
    public static async Task<List<ReceiptRow>> BuildAsync(IEnumerable<Receipt> receipts, ILookupService lookups,
        System.Collections.Generic.IReadOnlyDictionary<Guid, string> clientNames, bool arabic)
    {
        // The payment methods are fetched once for the whole batch rather than once per receipt,
        // and keyed by Id. ToDictionary throws if two items share an Id.
        var methods = (await lookups.GetItemsAsync("PaymentMethods", true)).ToDictionary(m => m.Id);
        // Any name that cannot be resolved falls back to an empty string. A receipt whose ClientId
        // is missing from clientNames gets an empty ClientName. A receipt with a null MethodId, or
        // one not among the fetched methods, gets an empty MethodName.
        return receipts.Select(r => new ReceiptRow
        {
            Receipt = r,
            ClientName = clientNames.GetValueOrDefault(r.ClientId, ""),
            MethodName = r.MethodId is { } id && methods.TryGetValue(id, out var m) ? m.DisplayName(arabic) : "",
        }).ToList();
    }
}
