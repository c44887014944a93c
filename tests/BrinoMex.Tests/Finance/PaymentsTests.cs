/*
 * Receipt jobs through the services as AddBrinoMexCore joins them: a receipt recorded, allocated
 * to invoices and edited; cancelled, freeing its allocations; and the allocation
 * limits and checks they rest on.
 */
using BrinoMex.Core.Finance;
using static BrinoMex.Tests.Finance.FinanceSeed;
using static BrinoMex.Tests.Records.RecordsSeed;

namespace BrinoMex.Tests.Finance;

public class PaymentsTests
{
    [Fact]
    public async Task RecordAndEdit_AllocatesToInvoices_LeavesCredit()
    {
        using var h = await StartAsync();
        var payments = h.Get<IPaymentService>();
        var invoices = h.Get<IInvoiceService>();
        var client = await h.ClientAsync();
        // These are two issued invoices of 300 and 200 for the same client.
        var a = await h.IssuedAsync(client.Id, 300);
        var b = await h.IssuedAsync(client.Id, 200);

        // Of the 450 received, 300 pays a in full and 100 goes to b, leaving 50 unallocated as
        // client credit.
        var receipt = Ok(await h.ReceiptAsync(client.Id, 450, (a.Id, 300), (b.Id, 100)));
        // This is the year's first receipt number.
        Assert.Equal($"RC-{DateTime.Today.Year}-0001", receipt.Number);
        Assert.Equal(InvoicePaymentStatus.Paid, (await invoices.GetAsync(a.Id))!.Status);
        Assert.Equal((InvoicePaymentStatus.PartiallyPaid, 100m), ((await invoices.GetAsync(b.Id))!.Status, (await invoices.GetAsync(b.Id))!.Remaining));
        Assert.Equal(50m, await payments.GetClientCreditAsync(client.Id));

        // The edit does not compete with its own allocations; the payer stays fixed.
        var edit = (await payments.GetAsync(receipt.Id))!;
        edit.ClientId = Guid.NewGuid();
        edit.Allocations = [new() { InvoiceId = a.Id, Amount = 250 }, new() { InvoiceId = b.Id, Amount = 200 }];
        Ok(await payments.UpdateAsync(edit));
        var stored = (await payments.GetAsync(receipt.Id))!;
        // The client Id sent is ignored, the number is kept, and 250 + 200 uses all 450, so
        // nothing is unallocated.
        Assert.Equal((client.Id, receipt.Number, 0m), (stored.ClientId, stored.Number, stored.Unallocated));
        // The edit allocates 250 of a's 300, leaving 50. b takes 200 even though only 100 of it
        // looked open, because the receipt's own earlier 100 is not counted against it.
        Assert.Equal(50m, (await invoices.GetAsync(a.Id))!.Remaining);
        // Searching by invoice finds receipts allocated to it.
        Assert.Single(await payments.SearchAsync(new PaymentQuery { InvoiceId = b.Id }));
    }

    [Fact]
    public async Task Record_RefusesBadInputAndOverAllocation()
    {
        using var h = await StartAsync();
        var payments = h.Get<IPaymentService>();
        var client = await h.ClientAsync();
        var other = await h.ClientAsync("آخر");
        var invoice = await h.IssuedAsync(client.Id, 100);
        var theirs = await h.IssuedAsync(other.Id, 100);
        var draft = Ok(await h.Get<IInvoiceService>().SaveDraftAsync(new Invoice { ClientId = client.Id, Lines = [new() { Description = "م", UnitPrice = 5 }] }));

        // An unknown client, a zero amount, a future date and no payment method fail together.
        Fails(await payments.CreateAsync(new Receipt { ClientId = Guid.NewGuid(), Amount = 0, Date = DateTime.Today.AddDays(1) }),
            "Err_ClientRequired", "Err_AmountPositive", "Err_DateFuture", "Err_PaymentMethodRequired");
        // 120 is more than the 100 the invoice holds. Another client's invoice and an unissued
        // draft are both reported with the same invalid-invoice code.
        Fails(await h.ReceiptAsync(client.Id, 500, (invoice.Id, 120), (theirs.Id, 10), (draft.Id, 5)),
            "Err_AllocationExceedsRemaining", "Err_AllocationInvoiceInvalid");
        // Allocations of 60 exceed the 50 received.
        Fails(await h.ReceiptAsync(client.Id, 50, (invoice.Id, 60)), "Err_AllocationExceedsReceipt");

        // Two receipts together cannot pay more than the invoice holds.
        Ok(await h.ReceiptAsync(client.Id, 70, (invoice.Id, 70)));
        // 70 is already paid, so 40 more would make 110 against 100. The expected text here also
        // carries INV, from the invoice number.
        Fails(await h.ReceiptAsync(client.Id, 40, (invoice.Id, 40)), "Err_AllocationExceedsRemaining INV");
        // Only the 70 receipt was saved; every refused receipt left nothing behind.
        Assert.Single(await payments.SearchAsync(new PaymentQuery { ClientId = client.Id }));
    }

    [Fact]
    public async Task Cancel_NeedsReason_FreesAllocations_ThenNoEdit()
    {
        using var h = await StartAsync();
        var payments = h.Get<IPaymentService>();
        var client = await h.ClientAsync();
        var invoice = await h.IssuedAsync(client.Id, 100);
        var receipt = Ok(await h.ReceiptAsync(client.Id, 100, (invoice.Id, 100)));

        // A missing reason is refused, as a blank one is.
        Fails(await payments.CancelAsync(receipt.Id, null), "Err_CancelReasonRequired");
        Ok(await payments.CancelAsync(receipt.Id, "شيك مرتجع"));

        var entry = (await h.Get<IInvoiceService>().GetAsync(invoice.Id))!;
        // Cancelling the receipt returns the whole 100 to the invoice, and the client has no
        // credit left.
        Assert.Equal((InvoicePaymentStatus.Unpaid, 100m), (entry.Status, entry.Remaining));
        Assert.Equal(0m, await payments.GetClientCreditAsync(client.Id));
        // A cancelled receipt can't be edited, and it is hidden when cancelled receipts are
        // excluded.
        Fails(await payments.UpdateAsync((await payments.GetAsync(receipt.Id))!), "Err_ReceiptCancelled");
        Assert.Empty(await payments.SearchAsync(new PaymentQuery { IncludeCancelled = false }));
        // The freed amount can be received again.
        Ok(await h.ReceiptAsync(client.Id, 100, (invoice.Id, 100)));
    }
}
