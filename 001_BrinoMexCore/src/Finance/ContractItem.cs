/*
 * Holds the fee contract stored in the "Contracts" collection, with its audited fields tagged by
 * label keys, and the installments scheduled under it. An installment links to an invoice only
 * through its InvoiceId. Cancellation is kept as a flag with a reason and a time, not by deleting
 * the contract.
 */
using BrinoMex.Core.Common;

namespace BrinoMex.Core.Finance;

public sealed class ContractInstallment
{
    /// <summary>
    /// Each new installment gets a fresh identifier unless one is assigned.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>
    /// The due date defaults to the date on which the object is created.
    /// </summary>
    public DateTime DueDate { get; set; } = DateTime.Today;
    public decimal Amount { get; set; }

    /// <summary>الفاتورة الصادرة لهذا القسط. إنشاؤها فعل مالي منفصل؛ فالقسط وعد لا يثبت ديناً.</summary>
    public Guid? InvoiceId { get; set; }
}

/// <summary>
/// العقد يحمل إطاره (العميل والملف والنوع، وقيمته الإجمالية) وأقساطه المجدولة.
/// </summary>
[Collection("Contracts")]
public class Contract : BusinessRecord
{
    public string Number { get; set; } = "";
    [AuditField("Field_Title")]
    public string Title { get; set; } = "";
    [AuditField("Field_ContractType", LookupList = "ContractTypes")]
    public Guid? TypeId { get; set; }
    [AuditField("Field_Client", Reference = "client")]
    public Guid ClientId { get; set; }
    [AuditField("Field_Case", Reference = "case")]
    public Guid? CaseId { get; set; }

    /// <summary>المرفق المطبوع للعقد.</summary>
    public Files.StoredFile? File { get; set; }

    [AuditField("Field_StartDate")]
    public DateTime StartDate { get; set; } = DateTime.Today;
    [AuditField("Field_EndDate")]
    public DateTime? EndDate { get; set; }
    [AuditField("Field_TotalFees")]
    public decimal TotalFees { get; set; }
    [AuditField("Field_FeeNotes")]
    public string? FeeNotes { get; set; }
    /// <summary>
    /// Starts as an empty list, so a new contract has no installments.
    /// </summary>
    public List<ContractInstallment> Installments { get; set; } = new();

    public bool IsCancelled { get; set; }
    public string? CancelReason { get; set; }
    public DateTime? CancelledAt { get; set; }
    /// <summary>
    /// Points to the contract this one renews, if any.
    /// </summary>
    public Guid? RenewedFromId { get; set; }
}
