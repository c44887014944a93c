/*
 * Contract service contract. Search is narrowed by access policy, and create and update can attach
 * a file. CancelAsync ends a contract with an optional reason. Installment billing goes through
 * IssueInstallmentInvoiceAsync, which links the new invoice to the installment. Archiving is
 * checked first with GetArchiveBlockersAsync.
 */
using BrinoMex.Core.Common;

namespace BrinoMex.Core.Finance;
public enum ContractStatus
{
    Active,
    Expired,
    Cancelled
}

public interface IContractService
{
    /// <summary>Contracts narrowed by the current user's access policy.</summary>
    Task<IReadOnlyList<ContractEntry>> SearchAsync(ContractQuery query);
    Task<ContractEntry?> GetAsync(Guid id);

    /// <summary>Creates the contract; when <paramref name="filePath"/> is given the file
    /// is copied into the living archive layer and attached.</summary>
    Task<OperationResult<Contract>> CreateAsync(Contract contract, string? filePath);
    Task<OperationResult> UpdateAsync(Contract contract, string? newFilePath);
    Task<OperationResult> CancelAsync(Guid id, string? reason);

    /// <summary>Issues an invoice for a contract installment linked to the
    /// installment, and marks the installment paid.</summary>
    Task<OperationResult<Invoice>> IssueInstallmentInvoiceAsync(Guid contractId, Guid installmentId);

    Task<IReadOnlyList<string>> GetArchiveBlockersAsync(Guid id);
    /// <summary>Archives or restores preserving history and attached files.</summary>
    Task<OperationResult> ArchiveAsync(Guid id, string? reason);
    Task<OperationResult> RestoreAsync(Guid id);

}
