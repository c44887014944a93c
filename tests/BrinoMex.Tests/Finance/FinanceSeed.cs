/*
 * Finance set-up beside the records seed: issued invoices, receipts and expenses made through the
 * finance services, and a check of an untyped result.
 */
using BrinoMex.Core.Common;
using BrinoMex.Core.Finance;
using BrinoMex.Tests.Records;
using BrinoMex.Tests.Support;

namespace BrinoMex.Tests.Finance;

internal static class FinanceSeed
{
    public static void Ok(OperationResult r) => Assert.True(r.Success, r.ErrorText);

    /// <summary>A draft of one line at the given price, issued.</summary>
    public static async Task<Invoice> IssuedAsync(this TestHost h, Guid clientId, decimal price, DateTime? due = null)
    {
        var invoices = h.Get<IInvoiceService>();
        var draft = RecordsSeed.Ok(await invoices.SaveDraftAsync(new Invoice
        {
            ClientId = clientId, DueDate = due, Lines = [new InvoiceLine { Description = "أتعاب", UnitPrice = price }],
        }));
        Ok(await invoices.IssueAsync(draft.Id));
        return (await invoices.GetAsync(draft.Id))!.Invoice;
    }

    /// <summary>A cash receipt dated today, allocated as given.</summary>
    public static async Task<OperationResult<Receipt>> ReceiptAsync(this TestHost h, Guid clientId, decimal amount,
        params (Guid Invoice, decimal Amount)[] allocations)
        => await h.Get<IPaymentService>().CreateAsync(new Receipt
        {
            ClientId = clientId, Amount = amount, MethodId = await h.LookupAsync("PaymentMethods", "cash"),
            Allocations = [.. allocations.Select(a => new ReceiptAllocation { InvoiceId = a.Invoice, Amount = a.Amount })],
        });

    /// <summary>A court-fees expense of the given amount for the client, billable unless told otherwise.</summary>
    public static async Task<Expense> ExpenseAsync(this TestHost h, Guid? clientId, decimal amount, bool billable = true, DateTime? date = null)
        => RecordsSeed.Ok(await h.Get<IExpenseService>().CreateAsync(new Expense
        {
            ClientId = clientId, Amount = amount, Billable = billable, Date = date ?? DateTime.Today,
            CategoryId = await h.LookupAsync("ExpenseCategories", "court_fees"), Description = "رسوم",
        }, null));
}
