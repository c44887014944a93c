/*
 * Counts how many finance records refer to a given lookup-list item, so the list owner can tell
 * whether the item is still in use. The list key picks which repository and which reference field
 * are counted.
 */
using BrinoMex.Core.Abstractions;
using BrinoMex.Core.Configuration;

namespace BrinoMex.Core.Finance;

/// <summary>
/// يتحقق صاحب الجدول من استخدام عناصر قوائم نوع العقد والتصنيفات وطرق الدفع داخل المالية.
/// </summary>
public sealed class FinanceLookupUsage : ILookupUsageProvider
{
    private readonly IRepository<Contract> _contracts;
    private readonly IRepository<Invoice> _invoices;
    private readonly IRepository<Receipt> _receipts;
    private readonly IRepository<Expense> _expenses;

    /// <summary>إنشاء صاحب الاستخدام.</summary>
    public FinanceLookupUsage(IRepository<Contract> contracts, IRepository<Invoice> invoices, IRepository<Receipt> receipts, IRepository<Expense> expenses)
    {
        _contracts = contracts;
        _invoices = invoices;
        _receipts = receipts;
        _expenses = expenses;
    }

    /// <inheritdoc />
    public async Task<int> CountUsagesAsync(string listKey, Guid itemId)
    {
        // Payment methods are counted in both receipts and expenses and the two counts are added,
        // so 3 receipts plus 2 expenses give 5. A list key that matches no case returns 0, which
        // reports no finance usage.
        return listKey switch
        {
            "ContractTypes" => await _contracts.CountAsync(c => c.TypeId == itemId),
            "InvoiceCategories" => await _invoices.CountAsync(i => i.CategoryId == itemId),
            "ExpenseCategories" => await _expenses.CountAsync(e => e.CategoryId == itemId),
            "PaymentMethods" => await _receipts.CountAsync(r => r.MethodId == itemId) + await _expenses.CountAsync(e => e.MethodId == itemId),
            _ => 0
        };
    }
}
