/*
 * Invoice jobs through the services as AddBrinoMexCore joins them: a draft with lines, discount,
 * tax and billable expenses; issued, numbered and locked; cancelled, not while it has
 * payments; a draft archived and restored; and the totals and rules they rest on.
 */
using BrinoMex.Core.Clients;
using BrinoMex.Core.Finance;
using BrinoMex.Tests.Support;
using static BrinoMex.Tests.Finance.FinanceSeed;
using static BrinoMex.Tests.Records.RecordsSeed;

namespace BrinoMex.Tests.Finance;

public class InvoicesTests
{
    /// <summary>Turns tax on with one default rate of the given percent.</summary>
    private static async Task<TaxRate> TaxAsync(TestHost h, decimal percent)
    {
        // Saves a rate of the given percent as the default and turns tax on. The caller then sets
        // TaxRateId on each draft.
        var tax = h.Get<ITaxService>();
        var rate = Ok(await tax.SaveRateAsync(new TaxRate { NameAr = "القيمة المضافة", Percent = percent, IsDefault = true }));
        Ok(await tax.SetEnabledAsync(true));
        return rate;
    }

    [Fact]
    public async Task Draft_WithDiscountTaxAndBillableExpense_TotalsAndClaimsExpense()
    {
        using var h = await StartAsync();
        var rate = await TaxAsync(h, 10);
        var client = await h.ClientAsync();
        var expense = await h.ExpenseAsync(client.Id, 50);

        // The form sends the expense line at its amount; the service bills the expense amount whatever is sent.
        var draft = Ok(await h.Get<IInvoiceService>().SaveDraftAsync(new Invoice
        {
            ClientId = client.Id, Discount = 30, TaxRateId = rate.Id, DueDate = DateTime.Today.AddDays(30),
            Lines =
            [
                new InvoiceLine { Description = "أتعاب", Quantity = 2, UnitPrice = 50, Taxable = true },
                new InvoiceLine { Description = "رسوم", UnitPrice = 999, ExpenseId = expense.Id },
            ],
        }));

        // The 150 is the 2 × 50 fee line plus the expense at its own 50, not the 999 sent. The
        // total is 150 − 30 + 8 = 128.
        var entry = (await h.Get<IInvoiceService>().GetAsync(draft.Id))!;
        // 150 less 30; the taxable 100 carries its share of the discount: 80, at 10 %.
        Assert.Equal(new InvoiceTotals(150, 30, 80, "القيمة المضافة", 10, 8, 128), entry.Totals);
        Assert.Equal(InvoicePaymentStatus.Draft, entry.Status);
        // A draft has no number until it is issued.
        Assert.Equal("", entry.Invoice.Number);
        Assert.Equal(draft.Id, (await h.Get<IExpenseService>().GetAsync(expense.Id))!.Expense.InvoiceId);
        // The draft now claims the only expense, so none is left unbilled.
        Assert.Empty(await h.Get<IExpenseService>().SearchAsync(new ExpenseQuery { UnbilledOnly = true }));
    }

    [Fact]
    public async Task Draft_RefusesBadInput()
    {
        using var h = await StartAsync();
        var invoices = h.Get<IInvoiceService>();
        var rate = await TaxAsync(h, 5);
        Ok(await h.Get<ITaxService>().SaveRateAsync(new TaxRate { NameAr = "أخرى", Percent = 1 }));
        // Deactivating the default 5 % rate makes it invalid on a draft. The inactive 1 % rate
        // saved above is not the default.
        Ok(await h.Get<ITaxService>().SetRateActiveAsync(rate.Id, false));
        var client = await h.ClientAsync();
        var other = await h.ClientAsync("آخر");

        // An unknown client, a due date before the issue date and no lines fail together.
        Fails(await invoices.SaveDraftAsync(new Invoice { ClientId = Guid.NewGuid(), IssueDate = DateTime.Today, DueDate = DateTime.Today.AddDays(-1) }),
            "Err_ClientRequired", "Err_DueBeforeIssue", "Err_InvoiceNeedsLine");
        // One result carries a discount outside its range, the inactive rate, and a line with no
        // description, zero quantity and a negative price. The valid second line does not hide
        // these.
        Fails(await invoices.SaveDraftAsync(new Invoice
            {
                ClientId = client.Id, Discount = 101, TaxRateId = rate.Id,
                Lines = [new() { Description = "", Quantity = 0, UnitPrice = -1 }, new() { Description = "أ", UnitPrice = 100 }],
            }),
            "Err_DiscountRange", "Err_TaxRateInvalid", "Err_LineDescriptionRequired", "Err_LineQuantityPositive", "Err_AmountNegative");

        // An expense is billed once, to its own client, and only when billable.
        var billed = await h.ExpenseAsync(client.Id, 10);
        // The three expenses are one already claimed by the draft saved next, one not billable and
        // without a client, and one of another client.
        var own = await h.ExpenseAsync(null, 10, billable: false);
        var theirs = await h.ExpenseAsync(other.Id, 10);
        Ok(await invoices.SaveDraftAsync(new Invoice { ClientId = client.Id, Lines = [new() { Description = "ر", ExpenseId = billed.Id }] }));
        Fails(await invoices.SaveDraftAsync(new Invoice
            {
                ClientId = client.Id,
                Lines = [new() { Description = "ر", ExpenseId = billed.Id }, new() { Description = "ر", ExpenseId = own.Id }, new() { Description = "ر", ExpenseId = theirs.Id }],
            }),
            "Err_ExpenseAlreadyBilled", "Err_ExpenseNotBillable", "Err_ExpenseClientMismatch");
    }

    [Fact]
    public async Task Issue_NumbersAndLocks_KeepsTaxOfTheDay()
    {
        using var h = await StartAsync();
        var invoices = h.Get<IInvoiceService>();
        var rate = await TaxAsync(h, 10);
        var client = await h.ClientAsync();
        var draft = Ok(await invoices.SaveDraftAsync(new Invoice
        {
            ClientId = client.Id, TaxRateId = rate.Id, Lines = [new() { Description = "أتعاب", UnitPrice = 200, Taxable = true }],
        }));
        // This line is free, so its draft totals zero.
        var zero = Ok(await invoices.SaveDraftAsync(new Invoice { ClientId = client.Id, Lines = [new() { Description = "مجاني", UnitPrice = 0 }] }));

        Ok(await invoices.IssueAsync(draft.Id));
        // Issuing needs a total above zero.
        Fails(await invoices.IssueAsync(zero.Id), "Err_InvoiceTotalPositive");
        // A draft may outlive its client's file, but is not issued to an archived client.
        var gone = await h.ClientAsync("مغلق");
        var left = Ok(await invoices.SaveDraftAsync(new Invoice { ClientId = gone.Id, Lines = [new() { Description = "أتعاب", UnitPrice = 5 }] }));
        // The draft was saved while the client was open; the client is archived only afterwards.
        Ok(await h.Get<IClientService>().ArchiveAsync(gone.Id, null));
        Fails(await invoices.IssueAsync(left.Id), "Err_ClientArchived");

        // Raising the rate later changes nothing on the issued invoice.
        Ok(await h.Get<ITaxService>().SaveRateAsync(new TaxRate { Id = rate.Id, NameAr = rate.NameAr, Percent = 20, IsDefault = true }));
        var entry = (await invoices.GetAsync(draft.Id))!;
        // Neither the zero draft nor the one for the archived client was issued, so this invoice
        // takes the year's first number.
        Assert.Equal($"INV-{DateTime.Today.Year}-0001", entry.Invoice.Number);
        // The 200 fee at the 10 % in force when issued gives 220. Raising the rate to 20 changes
        // neither the total nor the percent.
        Assert.Equal((220m, 10m), (entry.Totals.Total, entry.Totals.TaxPercent));
        Assert.Equal((InvoicePaymentStatus.Unpaid, 220m), (entry.Status, entry.Remaining));

        // An issued invoice can't be issued again, saved as a draft or archived.
        Fails(await invoices.IssueAsync(draft.Id), "Err_InvoiceLocked");
        entry.Invoice.Discount = 10;
        Fails(await invoices.SaveDraftAsync(entry.Invoice), "Err_InvoiceLocked");
        Fails(await invoices.ArchiveDraftAsync(draft.Id, null), "Err_InvoiceIssuedNoArchive");
    }

    [Fact]
    public async Task Cancel_OnlyIssued_WithReason_NotWithPayments_FreesExpenses()
    {
        using var h = await StartAsync();
        var invoices = h.Get<IInvoiceService>();
        var client = await h.ClientAsync();
        var expense = await h.ExpenseAsync(client.Id, 80);
        var draft = Ok(await invoices.SaveDraftAsync(new Invoice { ClientId = client.Id, Lines = [new() { Description = "ر", ExpenseId = expense.Id }] }));

        // Only an issued invoice can be cancelled; a draft is refused.
        Fails(await invoices.CancelAsync(draft.Id, "خطأ"), "Err_InvoiceNotIssued");
        Ok(await invoices.IssueAsync(draft.Id));
        Fails(await invoices.CancelAsync(draft.Id, ""), "Err_CancelReasonRequired");
        // A partial payment of 30 blocks cancelling until it is undone.
        var receipt = Ok(await h.ReceiptAsync(client.Id, 30, (draft.Id, 30)));
        Fails(await invoices.CancelAsync(draft.Id, "خطأ"), "Err_InvoiceHasPayments");

        // Cancelling the receipt removes its payment, so the invoice may now be cancelled.
        Ok(await h.Get<IPaymentService>().CancelAsync(receipt.Id, "مرتجع"));
        Ok(await invoices.CancelAsync(draft.Id, "خطأ"));
        var entry = (await invoices.GetAsync(draft.Id))!;
        Assert.Equal((InvoicePaymentStatus.Cancelled, 0m), (entry.Status, entry.Remaining));
        // A cancelled invoice keeps its number.
        Assert.NotEmpty(entry.Invoice.Number);
        Assert.Single(await invoices.SearchAsync(new InvoiceQuery { Status = InvoicePaymentStatus.Cancelled }));
        // Cancelling the invoice frees its expense for billing again.
        Assert.Null((await h.Get<IExpenseService>().GetAsync(expense.Id))!.Expense.InvoiceId);
    }

    [Fact]
    public async Task ArchiveDraft_FreesExpense_RestoreReclaimsIt_UnlessBilledElsewhere()
    {
        using var h = await StartAsync();
        var invoices = h.Get<IInvoiceService>();
        var expenses = h.Get<IExpenseService>();
        var client = await h.ClientAsync();
        var expense = await h.ExpenseAsync(client.Id, 40);
        // Each call builds a new draft with one line billing the same expense.
        Invoice Draft() => new() { ClientId = client.Id, Lines = [new() { Description = "ر", ExpenseId = expense.Id }] };
        var first = Ok(await invoices.SaveDraftAsync(Draft()));

        Ok(await invoices.ArchiveDraftAsync(first.Id, "لاحقاً"));
        Assert.Empty(await invoices.SearchAsync(new InvoiceQuery()));
        // Archiving the draft frees the expense, and the archived draft is hidden from search and
        // refused for issue.
        Assert.Null((await expenses.GetAsync(expense.Id))!.Expense.InvoiceId);
        Fails(await invoices.IssueAsync(first.Id), "Err_Archived");
        Ok(await invoices.RestoreDraftAsync(first.Id));
        // Restoring the draft claims the expense again.
        Assert.Equal(first.Id, (await expenses.GetAsync(expense.Id))!.Expense.InvoiceId);

        Ok(await invoices.ArchiveDraftAsync(first.Id, null));
        var second = Ok(await invoices.SaveDraftAsync(Draft()));
        // The second draft holds the expense now, so the first can't be restored. The expense
        // stays with the second draft.
        Fails(await invoices.RestoreDraftAsync(first.Id), "Err_ExpenseAlreadyBilled");
        Assert.Equal(second.Id, (await expenses.GetAsync(expense.Id))!.Expense.InvoiceId);
    }
}
