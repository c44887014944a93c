/*
 * Carries the optional filters for a receipt search; a null or blank value switches its filter
 * off, and cancelled receipts are included unless turned off.
 */
namespace BrinoMex.Core.Finance;

/// <summary>Search criteria.</summary>
public sealed class PaymentQuery
{
    public string? Search { get; set; }
    public Guid? ClientId { get; set; }
    /// <summary>Only receipts with an allocation on this invoice — the natural
    /// way to ask "what was paid against this invoice".</summary>
    public Guid? InvoiceId { get; set; }
    /// <summary>
    /// Compared by date only, with both ends inclusive.
    /// </summary>
    public DateTime? From { get; set; }
    public DateTime? To { get; set; }
    /// <summary>A cancelled receipt happened; its cancellation reason is what stays
    /// visible, so there is no deleting it away.</summary>
    public bool IncludeCancelled { get; set; } = true;
}
