/*
 * Expense contract: search is narrowed by access policy, create and update take an optional
 * receipt file, and archive and restore are offered. This interface has no delete or cancel, so
 * archiving is the only way out of active use.
 */
using BrinoMex.Core.Common;

namespace BrinoMex.Core.Finance;

public interface IExpenseService
{
    /// <summary>Expenses narrowed by the current user's access policy.</summary>
    Task<IReadOnlyList<ExpenseEntry>> SearchAsync(ExpenseQuery query);
    Task<ExpenseEntry?> GetAsync(Guid id);

    /// <summary>Creates the expense; when <paramref name="receiptPath"/> is given the file
    /// is copied into the living archive layer and attached.</summary>
    Task<OperationResult<Expense>> CreateAsync(Expense expense, string? receiptPath);
    Task<OperationResult> UpdateAsync(Expense expense, string? newReceiptPath);

    /// <summary>Archives or restores preserving history and attached files.</summary>
    Task<OperationResult> ArchiveAsync(Guid id, string? reason);
    Task<OperationResult> RestoreAsync(Guid id);

}
