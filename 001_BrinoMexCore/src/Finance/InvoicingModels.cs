/*
 * Defines the stored invoice and receipt records for the Invoices and Receipts collections, plus
 * read models that pair an invoice with computed figures. AuditField attributes give a label key
 * to each property that is tracked, along with its reference or lookup-list target. Values marked
 * JsonIgnore are computed on each read and never serialized.
 */
using System.Text.Json.Serialization;
using BrinoMex.Core.Cases;
using BrinoMex.Core.Common;

namespace BrinoMex.Core.Finance;

public sealed class InvoiceLine
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Description { get; set; } = "";
    public decimal Quantity { get; set; } = 1;
    public decimal UnitPrice { get; set; }
    public bool Taxable { get; set; }
    public Guid? ExpenseId { get; set; }

    [JsonIgnore]
    public decimal Amount => Money.Round(Quantity * UnitPrice);
}

[Collection("Invoices")]
public class Invoice : BusinessRecord
{
    public InvoiceState State { get; set; }
    public string Number { get; set; } = "";

    [AuditField("Field_Client", Reference = "client")]
    public Guid ClientId { get; set; }

    [AuditField("Field_Case", Reference = "case")]
    public Guid? CaseId { get; set; }

    public Guid? ContractId { get; set; }
    public Guid? InstallmentId { get; set; }

    [AuditField("Field_IssueDate")]
    public DateTime IssueDate { get; set; } = DateTime.Today;

    [AuditField("Field_InvoiceCategory", LookupList = "InvoiceCategories")]
    public Guid? CategoryId { get; set; }

    [AuditField("Field_InvoiceDueDate")]
    public DateTime? DueDate { get; set; }
    [AuditField("Field_Discount")]
    public decimal Discount { get; set; }
    public List<InvoiceLine> Lines { get; set; } = [];

    public Guid? TaxRateId { get; set; }
    public string? TaxName { get; set; }
    public decimal? TaxPercent { get; set; }

    [AuditField("Field_Notes")]
    public string? Notes { get; set; }

    public DateTime? IssuedAt { get; set; }
    public string? CancelReason { get; set; }
    public DateTime? CancelledAt { get; set; }
}

public sealed record InvoiceTotals(
    decimal Subtotal,
    decimal Discount,
    decimal TaxableBase,
    string? TaxName,
    decimal TaxPercent,
    decimal Tax,
    decimal Total);

/// <summary>
/// Bundles an invoice with its optional case, computed totals, paid and remaining amounts, payment
/// status and overdue flag for display, outside the stored record.
/// </summary>
public sealed record InvoiceEntry(
    Invoice Invoice,
    Case? Case,
    InvoiceTotals Totals,
    decimal Paid,
    decimal Remaining,
    InvoicePaymentStatus Status,
    bool IsOverdue);

/// <summary>
/// Assigns part of a receipt to one invoice by id.
/// </summary>
public sealed class ReceiptAllocation
{
    public Guid InvoiceId { get; set; }
    public decimal Amount { get; set; }
}

[Collection("Receipts")]
public class Receipt : BusinessRecord
{
    public string Number { get; set; } = "";

    [AuditField("Field_Client", Reference = "client")]
    public Guid ClientId { get; set; }

    [AuditField("Field_ReceiptDate")]
    public DateTime Date { get; set; } = DateTime.Today;

    [AuditField("Field_Amount")]
    public decimal Amount { get; set; }

    [AuditField("Field_PaymentMethod", LookupList = "PaymentMethods")]
    public Guid? MethodId { get; set; }

    [AuditField("Field_Reference")]
    public string? Reference { get; set; }

    [AuditField("Field_Bank")]
    public string? Bank { get; set; }

    [AuditField("Field_Notes")]
    public string? Notes { get; set; }
    public bool IsCancelled { get; set; }
    public string? CancelReason { get; set; }
    public DateTime? CancelledAt { get; set; }
    public List<ReceiptAllocation> Allocations { get; set; } = [];

    [JsonIgnore]
    public decimal Allocated => Allocations.Sum(a => a.Amount);

    [JsonIgnore]
    public decimal Unallocated => Money.Round(Amount - Allocated);
}
