/*
 * Expense jobs through the services as AddBrinoMexCore joins them: an expense recorded and edited
 * with a receipt file, billable to a client; archived, not once billed, and restored;
 * and the checks they rest on.
 */
using BrinoMex.Core.Files;
using BrinoMex.Core.Finance;
using static BrinoMex.Tests.Finance.FinanceSeed;
using static BrinoMex.Tests.Records.RecordsSeed;

namespace BrinoMex.Tests.Finance;

public class ExpensesTests
{
    [Fact]
    public async Task RecordAndEdit_WithReceiptFile_BillableThroughCase()
    {
        using var h = await StartAsync();
        var expenses = h.Get<IExpenseService>();
        var client = await h.ClientAsync();
        var cs = await h.CaseAsync(client.Id);

        // The form sends the case and no client; the case gives the client to bill.
        var expense = Ok(await expenses.CreateAsync(new Expense
        {
            CaseId = cs.Id, Amount = 25.5m, Billable = true, Description = " رسوم قيد ",
            CategoryId = await h.LookupAsync("ExpenseCategories", "court_fees"),
            MethodId = await h.LookupAsync("PaymentMethods", "cash"),
        }, h.TempFile("receipt.jpg", "scan")));
        // The client comes from the case, and the description is trimmed.
        Assert.Equal((client.Id, "رسوم قيد"), (expense.ClientId, expense.Description));
        Assert.NotNull(h.Get<IAttachmentStore>().GetFullPath(expense.ReceiptFile!));

        var edit = (await expenses.GetAsync(expense.Id))!.Expense;
        edit.Amount = 30;
        // Sending a new file replaces the receipt, so the stored relative path changes.
        Ok(await expenses.UpdateAsync(edit, h.TempFile("receipt2.jpg", "scan")));
        var stored = (await expenses.GetAsync(expense.Id))!.Expense;
        Assert.Equal(30m, stored.Amount);
        Assert.NotEqual(expense.ReceiptFile!.RelativePath, stored.ReceiptFile!.RelativePath);
        // The expense is billable and not yet on any invoice, so the unbilled filter for its
        // client finds it.
        Assert.Single(await expenses.SearchAsync(new ExpenseQuery { ClientId = client.Id, UnbilledOnly = true }));
    }

    [Fact]
    public async Task Record_RefusesBadInput()
    {
        using var h = await StartAsync();
        // Five checks fail at once: the amount is negative, the date is in the future, no category
        // is given, a billable expense has no client, and the file path does not exist.
        Fails(await h.Get<IExpenseService>().CreateAsync(new Expense
            {
                Amount = -5, Date = DateTime.Today.AddDays(1), Billable = true,
            }, Path.Combine(Path.GetTempPath(), "missing.jpg")),
            "Err_AmountPositive", "Err_DateFuture", "Err_ExpenseCategoryRequired", "Err_BillableNeedsClient", "Err_FileNotFound");
    }

    [Fact]
    public async Task Archive_RefusedOnceBilled_OtherwiseArchivedAndRestored()
    {
        using var h = await StartAsync();
        var expenses = h.Get<IExpenseService>();
        var client = await h.ClientAsync();
        var billed = await h.ExpenseAsync(client.Id, 10);
        var free = await h.ExpenseAsync(client.Id, 20);
        // A draft invoice is enough to claim the expense; it need not be issued.
        Ok(await h.Get<IInvoiceService>().SaveDraftAsync(new Invoice { ClientId = client.Id, Lines = [new() { Description = "ر", ExpenseId = billed.Id }] }));

        // Once the expense is on an invoice, it can be neither archived nor edited.
        Fails(await expenses.ArchiveAsync(billed.Id, null), "Err_ArchiveBlocked", "Block_ExpenseBilled");
        Fails(await expenses.UpdateAsync((await expenses.GetAsync(billed.Id))!.Expense, null), "Err_ExpenseBilled");

        Ok(await expenses.ArchiveAsync(free.Id, "مكرر"));
        // The archived expense is hidden, so only the billed one is left in the default search.
        Assert.Equal([billed.Id], (await expenses.SearchAsync(new ExpenseQuery())).Select(e => e.Expense.Id));
        // An archived expense is refused for edit until restored.
        Fails(await expenses.UpdateAsync((await expenses.GetAsync(free.Id))!.Expense, null), "Err_Archived");
        Ok(await expenses.RestoreAsync(free.Id));
        Assert.Equal(2, (await expenses.SearchAsync(new ExpenseQuery())).Count);
    }
}
