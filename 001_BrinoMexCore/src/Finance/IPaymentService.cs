/*
 * Receipt contract: receipts are created, edited in limited fields or cancelled, never deleted
 * through this interface. GetClientCreditAsync gives the amount paid but not yet allocated; for
 * example, active receipts of 500 with 300 allocated leave 200.
 */
using BrinoMex.Core.Common;

namespace BrinoMex.Core.Finance;

public interface IPaymentService
{
    /// <summary>Receipts narrowed by the current user's access policy.</summary>
    Task<IReadOnlyList<Receipt>> SearchAsync(PaymentQuery query);
    Task<Receipt?> GetAsync(Guid id);
    Task<OperationResult<Receipt>> CreateAsync(Receipt receipt);

    /// <summary>Edits the editable fields of a receipt (occurred date, method,
    /// reference number) without allocating a new receipt number.</summary>
    Task<OperationResult> UpdateAsync(Receipt receipt);

    /// <summary>Cancels a receipt with a reason, freeing its allocations.</summary>
    Task<OperationResult> CancelAsync(Guid id, string? reason);

    /// <summary>Unapplied amount of a client across the active receipts.</summary>
    Task<decimal> GetClientCreditAsync(Guid clientId);

}
