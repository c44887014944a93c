/*
 * Read models for showing contracts. InstallmentInfo pairs each installment with its invoice
 * number and payment progress, and ContractEntry totals these for the whole contract.
 * ContractQuery holds the filters for a contract list.
 */
namespace BrinoMex.Core.Finance;

public sealed record InstallmentInfo(
    ContractInstallment Installment, string? InvoiceNumber, decimal Paid, decimal Remaining,
    InstallmentStatus Status);

/// <summary>عقد مع قضيته وتقدّم أقساطه.</summary>
public sealed record ContractEntry(
    Contract Contract, BrinoMex.Core.Cases.Case Case, ContractStatus Status,
    IReadOnlyList<InstallmentInfo> Installments)
{
    /// <summary>ما جُدول من الأقساط.</summary>
    public decimal Scheduled => Installments.Sum(i => i.Installment.Amount);

    /// <summary>ما دُفع من الأقساط.</summary>
    public decimal Paid => Installments.Sum(i => i.Paid);

    /// <summary>
    /// Unlike Unscheduled, these sums are not rounded.
    /// </summary>
    public decimal Remaining => Installments.Sum(i => i.Remaining);

    /// <summary>قيمة العقد غير المجدولة في أقساط.</summary>
    public decimal Unscheduled => Money.Round(Contract.TotalFees - Scheduled);
}

public sealed class ContractQuery
{
    public string? Search { get; set; }
    public Guid? ClientId { get; set; }
    public Guid? CaseId { get; set; }
    public Guid? TypeId { get; set; }

    /// <summary>
    /// حالة مستوحاة لا مخزَّنة (انظر <see cref="ContractStatus"/>).
    /// </summary>
    public ContractStatus? Status { get; set; }

    /// <summary>إظهار المؤرشفة. الافتراضي إخفاؤها.</summary>
    public bool IncludeArchived { get; set; }
}
