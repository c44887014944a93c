/*
 * Invoice life-cycle contract. Drafts are saved and can be archived or restored. IssueAsync turns
 * a draft into an issued invoice with its numbers, and CancelAsync keeps a cancelled invoice
 * visible. IssueForInstallmentAsync is the route for contract installments; it takes the client,
 * an optional case, the contract, the installment, a description, an amount and a due date.
 */
using BrinoMex.Core.Common;

namespace BrinoMex.Core.Finance;
public enum InvoiceState
{
    Draft,
    Issued,
    Cancelled
}

public interface IInvoiceService
{
    /// <summary>Invoices narrowed by the current user's access policy.</summary>
    Task<IReadOnlyList<InvoiceEntry>> SearchAsync(InvoiceQuery query);
    Task<InvoiceEntry?> GetAsync(Guid id);

    /// <summary>Creates a draft; an existing draft id is updated in place.</summary>
    Task<OperationResult<Invoice>> SaveDraftAsync(Invoice invoice);

    /// <summary>Assigns invoice + official lawyer number and marks the draft issued.</summary>
    Task<OperationResult> IssueAsync(Guid id);

    /// <summary>Cancels an issued invoice leaving it visible and keeping every number.</summary>
    Task<OperationResult> CancelAsync(Guid id, string? reason);

    /// <summary>Archives a draft; issued invoices are never invisibly archived.</summary>
    Task<OperationResult> ArchiveDraftAsync(Guid id, string? reason);
    Task<OperationResult> RestoreDraftAsync(Guid id);

    /// <summary>Issues an invoice linked to a contract installment.</summary>
    Task<OperationResult<Invoice>> IssueForInstallmentAsync(Guid clientId, Guid? caseId, Guid contractId, Guid installmentId, string description, decimal amount, DateTime dueDate);


}
