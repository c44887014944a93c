/*
 * Contract jobs through the services as AddBrinoMexCore joins them: a contract created and edited
 * with its instalments and file, and renewed; an instalment invoiced once; a contract
 * cancelled; archived and restored; and the rules they rest on.
 */
using BrinoMex.Core.Files;
using BrinoMex.Core.Finance;
using BrinoMex.Tests.Support;
using static BrinoMex.Tests.Finance.FinanceSeed;
using static BrinoMex.Tests.Records.RecordsSeed;

namespace BrinoMex.Tests.Finance;

public class ContractsTests
{
    /// <summary>
    /// Builds a contract of type "fees" with one instalment per amount, due one, two, three months
    /// ahead in order. Rows go in with an empty Id, and callers later address the returned rows by
    /// their Id.
    /// </summary>
    private static async Task<Contract> ContractAsync(TestHost h, Guid clientId, decimal fees, params decimal[] rows)
        => Ok(await h.Get<IContractService>().CreateAsync(new Contract
        {
            Title = "أتعاب الدعوى", ClientId = clientId, TypeId = await h.LookupAsync("ContractTypes", "fees"),
            TotalFees = fees,
            Installments = [.. rows.Select((a, i) => new ContractInstallment { Id = Guid.Empty, Amount = a, DueDate = DateTime.Today.AddMonths(i + 1) })],
        }, null));

    [Fact]
    public async Task CreateEditRenew_NumbersStoresFileAndSchedule()
    {
        using var h = await StartAsync();
        var contracts = h.Get<IContractService>();
        var client = await h.ClientAsync();
        var cs = await h.CaseAsync(client.Id);

        var created = Ok(await contracts.CreateAsync(new Contract
        {
            Title = " أتعاب ", ClientId = client.Id, CaseId = cs.Id, TotalFees = 1000,
            EndDate = DateTime.Today.AddYears(1),
            Installments = [new() { Amount = 400, DueDate = DateTime.Today.AddMonths(1) }],
        }, h.TempFile("contract.pdf", "scan")));
        // The host is fresh, so this is the year's first contract number.
        Assert.Equal($"CT-{DateTime.Today.Year}-0001", created.Number);
        Assert.NotNull(h.Get<IAttachmentStore>().GetFullPath(created.File!));

        // The form sends the whole record back, with a second row added.
        var edit = (await contracts.GetAsync(created.Id))!.Contract;
        edit.Title = "أتعاب معدلة";
        edit.Installments.Add(new ContractInstallment { Amount = 600, DueDate = DateTime.Today.AddMonths(2) });
        // Passing null as the file keeps the stored file, as the relative-path check below
        // confirms.
        Ok(await contracts.UpdateAsync(edit, null));
        var entry = (await contracts.GetAsync(created.Id))!;
        Assert.Equal("أتعاب معدلة", entry.Contract.Title);
        Assert.Equal(created.File!.RelativePath, entry.Contract.File!.RelativePath);
        // The two rows, 400 + 600, schedule 1000 of the 1000 in fees, which leaves 0 unscheduled.
        Assert.Equal((1000m, 0m), (entry.Scheduled, entry.Unscheduled));
        // No row has an invoice yet, so every row is Pending.
        Assert.All(entry.Installments, i => Assert.Equal(InstallmentStatus.Pending, i.Status));

        // A renewal is a new contract seeded from the old one, which stays in place.
        var renewal = Ok(await contracts.CreateAsync(new Contract
        {
            Title = entry.Contract.Title, ClientId = client.Id, TotalFees = entry.Contract.TotalFees,
            StartDate = entry.Contract.EndDate!.Value.AddDays(1), RenewedFromId = created.Id,
        }, null));
        Assert.Equal(created.Id, (await contracts.GetAsync(renewal.Id))!.Contract.RenewedFromId);
        // The source contract and its renewal both belong to the client, so searching by client
        // finds two.
        Assert.Equal(2, (await contracts.SearchAsync(new ContractQuery { ClientId = client.Id })).Count);
    }

    [Fact]
    public async Task Save_RefusesBadInput()
    {
        using var h = await StartAsync();
        var contracts = h.Get<IContractService>();
        var client = await h.ClientAsync();
        var other = await ContractAsync(h, (await h.ClientAsync("آخر")).Id, 100);

        // Every broken field is reported in the same result, not just the first. A client Id that
        // matches no client counts as missing, a zero-amount row fails the positive rule, and a
        // file path that does not exist fails the file check.
        Fails(await contracts.CreateAsync(new Contract
            {
                Title = "", ClientId = Guid.NewGuid(), StartDate = DateTime.Today, EndDate = DateTime.Today.AddDays(-1),
                TotalFees = -1, Installments = [new() { Amount = 0 }],
            }, Path.Combine(Path.GetTempPath(), "missing.pdf")),
            "Err_TitleRequired", "Err_ClientRequired", "Err_EndBeforeStart", "Err_AmountNegative",
            "Err_InstallmentAmountPositive", "Err_FileNotFound");
        // The renewal source belongs to another client, and there is one row more than
        // MaxInstallments allows. Both errors come back together.
        Fails(await contracts.CreateAsync(new Contract
            {
                Title = "تجديد", ClientId = client.Id, RenewedFromId = other.Id,
                Installments = [.. Enumerable.Range(0, ContractService.MaxInstallments + 1).Select(_ => new ContractInstallment { Amount = 1 })],
            }, null),
            "Err_RenewSourceInvalid", "Err_TooManyLines");
        // Neither failed create left a contract behind for this client.
        Assert.Empty(await contracts.SearchAsync(new ContractQuery { ClientId = client.Id }));
    }

    [Fact]
    public async Task InvoiceInstallment_OnceThenRowIsLockedOnEdit()
    {
        using var h = await StartAsync();
        var contracts = h.Get<IContractService>();
        // The rows are 300 and 700, due one and two months ahead, so ordering by due date picks
        // the 300 row.
        var c = await ContractAsync(h, (await h.ClientAsync()).Id, 1000, 300, 700);
        var first = c.Installments.OrderBy(i => i.DueDate).First();

        var invoice = Ok(await contracts.IssueInstallmentInvoiceAsync(c.Id, first.Id));
        Assert.Equal(InvoiceState.Issued, invoice.State);
        Assert.Equal((c.Id, first.Id), (invoice.ContractId, invoice.InstallmentId));
        // The invoice total equals the row amount of 300.
        Assert.Equal(300m, (await h.Get<IInvoiceService>().GetAsync(invoice.Id))!.Totals.Total);
        Fails(await contracts.IssueInstallmentInvoiceAsync(c.Id, first.Id), "Err_InstallmentInvoiced");

        // An edit that drops or changes the invoiced row gets it back unchanged.
        var edit = (await contracts.GetAsync(c.Id))!.Contract;
        // The edit keeps only the invoiced row, changed to 1 and due today, and drops the 700 row.
        edit.Installments = [new ContractInstallment { Id = first.Id, Amount = 1, DueDate = DateTime.Today }];
        Ok(await contracts.UpdateAsync(edit, null));
        var row = (await contracts.GetAsync(c.Id))!.Installments.Single();
        // Only one row remains, so the uninvoiced 700 row was removed as asked. The invoiced row
        // is back at 300 and still linked to its invoice and number.
        Assert.Equal((300m, invoice.Id, invoice.Number), (row.Installment.Amount, row.Installment.InvoiceId, row.InvoiceNumber));
        // Invoiced but unpaid still reads Pending.
        Assert.Equal(InstallmentStatus.Pending, row.Status);

        // Cancelling the invoice frees the row for a new one; once paid in full the row reads paid.
        Ok(await h.Get<IInvoiceService>().CancelAsync(invoice.Id, "خطأ في المبلغ"));
        var again = Ok(await contracts.IssueInstallmentInvoiceAsync(c.Id, first.Id));
        // A receipt of 300 allocated in full to the new invoice is what turns the row Paid.
        Ok(await h.ReceiptAsync(c.ClientId, 300, (again.Id, 300)));
        row = (await contracts.GetAsync(c.Id))!.Installments.Single();
        Assert.Equal((InstallmentStatus.Paid, again.Number), (row.Status, row.InvoiceNumber));
    }

    [Fact]
    public async Task Cancel_NeedsReason_ThenNoEditOrInvoice_AndOpenRowsCancelled()
    {
        using var h = await StartAsync();
        var contracts = h.Get<IContractService>();
        var c = await ContractAsync(h, (await h.ClientAsync()).Id, 500, 500);

        // A reason of only whitespace is refused like an empty one.
        Fails(await contracts.CancelAsync(c.Id, " "), "Err_CancelReasonRequired");
        Ok(await contracts.CancelAsync(c.Id, "اتفاق الطرفين"));

        var entry = (await contracts.GetAsync(c.Id))!;
        Assert.Equal(ContractStatus.Cancelled, entry.Status);
        // The only row had no invoice, so cancelling the contract cancels it and nothing remains
        // owed.
        Assert.Equal((InstallmentStatus.Cancelled, 0m), (entry.Installments.Single().Status, entry.Remaining));
        Fails(await contracts.IssueInstallmentInvoiceAsync(c.Id, c.Installments[0].Id), "Err_ContractCancelled");
        Fails(await contracts.UpdateAsync(entry.Contract, null), "Err_ContractCancelled");
        // Cancelled contracts can be found by status.
        Assert.Single(await contracts.SearchAsync(new ContractQuery { Status = ContractStatus.Cancelled }));
    }

    [Fact]
    public async Task Archive_BlockedWhileActiveOrOwed_ThenArchivedAndRestored()
    {
        using var h = await StartAsync();
        var contracts = h.Get<IContractService>();
        var c = await ContractAsync(h, (await h.ClientAsync()).Id, 500, 500);
        var invoice = Ok(await contracts.IssueInstallmentInvoiceAsync(c.Id, c.Installments[0].Id));

        // Both blockers are listed: the contract is still active, and the invoiced 500 row is
        // owed.
        Fails(await contracts.ArchiveAsync(c.Id, null), "Err_ArchiveBlocked", "Block_ContractActive", "Block_ContractRemaining");
        Ok(await contracts.CancelAsync(c.Id, "انتهى"));
        // The invoiced row is still owed after the contract is cancelled.
        Assert.Equal(["Block_ContractRemaining 500.000"], await contracts.GetArchiveBlockersAsync(c.Id));

        // Paying the 500 in full removes the last blocker.
        Ok(await h.ReceiptAsync(c.ClientId, 500, (invoice.Id, 500)));
        Ok(await contracts.ArchiveAsync(c.Id, "مغلق"));
        // An archived contract drops out of the default search until it is restored.
        Assert.Empty(await contracts.SearchAsync(new ContractQuery()));
        Fails(await contracts.IssueInstallmentInvoiceAsync(c.Id, c.Installments[0].Id), "Err_Archived");

        Ok(await contracts.RestoreAsync(c.Id));
        Assert.False((await contracts.GetAsync(c.Id))!.Contract.IsArchived);
        Assert.Single(await contracts.SearchAsync(new ContractQuery()));

        // A contract past its end date is expired and may be archived as it stands.
        var ended = Ok(await contracts.CreateAsync(new Contract
        {
            Title = "استشارة", ClientId = c.ClientId, StartDate = DateTime.Today.AddMonths(-2), EndDate = DateTime.Today.AddDays(-1),
        }, null));
        // This contract has no instalments, and its end date was yesterday.
        Assert.Equal(ContractStatus.Expired, (await contracts.GetAsync(ended.Id))!.Status);
        Ok(await contracts.ArchiveAsync(ended.Id, null));
    }
}
