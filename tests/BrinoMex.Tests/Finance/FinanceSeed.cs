/*
 * Shared set-up for the finance tests: a started host signed in as the administrator, seeded
 * lookup ids, a client and a case made through their services, issued invoices, receipts and
 * expenses made through the finance services, and result checks.
 */
using BrinoMex.Core.Cases;
using BrinoMex.Core.Clients;
using BrinoMex.Core.Common;
using BrinoMex.Core.Configuration;
using BrinoMex.Core.Finance;
using BrinoMex.Tests.Support;

namespace BrinoMex.Tests.Finance;

internal static class FinanceSeed
{
    /// <summary>A host on a fresh data root, initialised and signed in as the administrator.</summary>
    public static async Task<TestHost> StartAsync()
    {
        var host = new TestHost();
        await host.SignInAdminAsync();
        return host;
    }

    public static T Ok<T>(OperationResult<T> r)
    {
        Assert.True(r.Success, r.ErrorText);
        return r.Value!;
    }

    public static void Ok(OperationResult r) => Assert.True(r.Success, r.ErrorText);

    /// <summary>Asserts a failed result that names every given text key.</summary>
    public static void Fails(OperationResult r, params string[] keys)
    {
        Assert.False(r.Success);
        foreach (var key in keys)
            Assert.Contains(r.Errors, e => e.StartsWith(key));
    }

    /// <summary>The id of a seeded lookup item, found by its default code.</summary>
    public static async Task<Guid> LookupAsync(this TestHost h, string list, string code)
        => (await h.Get<ILookupService>().GetItemsAsync(list, true)).First(i => i.Code == code).Id;

    public static async Task<Client> ClientAsync(this TestHost h, string name = "موكل")
        => Ok(await h.Get<IClientService>().CreateAsync(new Client { NameAr = name, Mobile = "55" + Random.Shared.Next(100000, 999999) }));

    public static async Task<Case> CaseAsync(this TestHost h, Guid clientId)
        => Ok(await h.Get<ICaseService>().CreateAsync(new Case
        {
            Subject = "مطالبة", ClientId = clientId,
            TypeId = await h.LookupAsync("CaseTypes", "civil"), StatusId = await h.LookupAsync("CaseStatuses", "new"),
        }));

    /// <summary>A draft of one line at the given price, issued.</summary>
    public static async Task<Invoice> IssuedAsync(this TestHost h, Guid clientId, decimal price, DateTime? due = null)
    {
        var invoices = h.Get<IInvoiceService>();
        var draft = Ok(await invoices.SaveDraftAsync(new Invoice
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
        => Ok(await h.Get<IExpenseService>().CreateAsync(new Expense
        {
            ClientId = clientId, Amount = amount, Billable = billable, Date = date ?? DateTime.Today,
            CategoryId = await h.LookupAsync("ExpenseCategories", "court_fees"), Description = "رسوم",
        }, null));

    /// <summary>A small file beside the host's data root, deleted with it.</summary>
    public static string TempFile(this TestHost h, string name)
    {
        var path = Path.Combine(Path.GetDirectoryName(h.Paths.Root)!, name);
        File.WriteAllText(path, "scan");
        return path;
    }
}
