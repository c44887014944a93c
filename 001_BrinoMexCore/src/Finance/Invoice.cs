/*
 * Status values for contract installments and invoice payment; only invoices have a Draft state.
 */
namespace BrinoMex.Core.Finance;
/// <summary>
/// حالة قسط العقد.
/// </summary>
public enum InstallmentStatus
{
    Pending,
    Overdue,
    PartiallyPaid,
    Paid,
    Cancelled
}

/// <summary>
/// حالة سداد الفاتورة.
/// </summary>
public enum InvoicePaymentStatus
{
    Draft,
    Unpaid,
    PartiallyPaid,
    Paid,
    Cancelled
}
