/*
 * Report jobs through the services as AddBrinoMexCore joins them: each report kind run for a
 * period with its filters, its rows and its summary tiles; the statement's client and the reports a
 * user may not run.
 */
using BrinoMex.Core.Common;
using BrinoMex.Core.Finance;
using BrinoMex.Core.Modules;
using BrinoMex.Core.Reports;
using BrinoMex.Core.Sessions;
using BrinoMex.Core.Tasks;
using BrinoMex.Tests.Support;
using static BrinoMex.Tests.Finance.FinanceSeed;
using static BrinoMex.Tests.Records.RecordsSeed;

namespace BrinoMex.Tests.Finance;

public class ReportsTests
{
    /// <summary>
    /// Read once when the class is first used, so every date in these tests is measured from the
    /// same midnight even if a run crosses into the next day.
    /// </summary>
    private static readonly DateTime Today = DateTime.Today;

    /// <summary>
    /// Keys the summary tiles by name so a test can look one up directly. ToDictionary throws on a
    /// repeated name, so a report that emits two tiles with the same name fails here rather than at
    /// the assertion.
    /// </summary>
    private static Dictionary<string, string> Tiles(ReportTable t) => t.Summary.ToDictionary(s => s.Name, s => s.Value);

    /// <summary>A client owing an invoice of 300 issued 40 days ago (due 35 days ago) and one of 200 issued today,
    /// who paid 150 today, 100 of it on the old invoice.</summary>
    private static async Task<(Guid Client, Invoice Old, Invoice New)> LedgerAsync(TestHost h)
    {
        var invoices = h.Get<IInvoiceService>();
        var client = await h.ClientAsync();
        // The old invoice is saved as a draft with explicit dates 40 and 35 days back so its age
        // is fixed. Its single line at 300 makes its total 300, which the statement and aged tests
        // below rely on.
        var draft = Ok(await invoices.SaveDraftAsync(new Invoice
        {
            ClientId = client.Id, IssueDate = Today.AddDays(-40), DueDate = Today.AddDays(-35),
            Lines = [new() { Description = "أتعاب", UnitPrice = 300 }],
        }));
        // Issuing is what puts the draft on the client's ledger. The statement's opening balance
        // of 300 and the aged row both depend on this step.
        Ok(await invoices.IssueAsync(draft.Id));
        var fresh = await h.IssuedAsync(client.Id, 200);
        // Of the 150 received, 100 is allocated to the old invoice. That leaves it 200
        // outstanding, and 50 of the receipt stays unallocated, which the statement later shows as
        // its Finance_Credit tile.
        Ok(await h.ReceiptAsync(client.Id, 150, (draft.Id, 100)));
        // The old invoice is read again after the receipt so the returned copy reflects the
        // allocation. The fresh invoice is returned as IssuedAsync gave it.
        return (client.Id, (await invoices.GetAsync(draft.Id))!.Invoice, fresh);
    }

    [Fact]
    public async Task CasesRollAndProductivity_FilteredByPeriodClientAndLawyer()
    {
        using var h = await StartAsync();
        var reports = h.Get<IReportService>();
        var lawyer = await h.StaffAsync("المحامي");
        var client = await h.ClientAsync();
        var mine = await h.CaseAsync(client.Id, lawyer.Id);
        await h.CaseAsync((await h.ClientAsync("آخر")).Id);
        var session = Ok(await h.Get<ISessionService>().CreateAsync(new CourtSession { CaseId = mine.Id, Date = Today.AddHours(9), AttendingLawyerId = lawyer.Id }));
        Ok(await h.Get<ISessionService>().RecordOutcomeAsync(session.Id, "تأجيل للاطلاع", null));
        var task = Ok(await h.Get<ITaskService>().CreateAsync(new OfficeTask { Title = "مذكرة", AssigneeId = lawyer.Id, CaseId = mine.Id }));
        Ok(await h.Get<ITaskService>().CompleteAsync(task.Id));

        // Yesterday to today, limited to one client, so the case of the other client is excluded
        // and exactly one row remains. Its first cell is the case number.
        var cases = await reports.RunAsync(ReportKind.Cases, new ReportQuery { From = Today.AddDays(-1), To = Today, ClientId = client.Id });
        Assert.Equal(mine.Number, Assert.Single(cases.Rows)[0]);
        // Each row must have as many cells as the report has columns. The last summary tile must
        // be the case count.
        Assert.Equal(cases.Columns.Count, cases.Rows[0].Length);
        Assert.Equal(("Report_TotalCases", "1"), cases.Summary[^1]);
        // Starting tomorrow, no case falls in the period, so the report comes back with no rows
        // rather than failing.
        Assert.Empty((await reports.RunAsync(ReportKind.Cases, new ReportQuery { From = Today.AddDays(1) })).Rows);

        var roll = await reports.RunAsync(ReportKind.SessionRoll, new ReportQuery { From = Today, LawyerId = lawyer.Id });
        // In the session roll, cell 1 is the time formatted from the 09:00 session, cell 3 is the
        // case number and cell 8 is the attending lawyer's name.
        Assert.Equal(("09:00", mine.Number, "المحامي"), ((string)roll.Rows.Single()[1], (string)roll.Rows[0][3], (string)roll.Rows[0][8]));
        Assert.Equal("1", Tiles(roll)["Report_TotalSessions"]);

        // No dates are given. The Report_Period tile below shows the report then covers the first
        // of the current month through today, written dd/MM/yyyy.
        var work = await reports.RunAsync(ReportKind.LawyerProductivity, new ReportQuery { LawyerId = lawyer.Id });
        // Lawyer, open cases, sessions attended, decisions recorded, tasks completed, tasks overdue.
        Assert.Equal(["المحامي", 1, 1, 1, 1, 0], work.Rows.Single());
        Assert.Equal($"{new DateTime(Today.Year, Today.Month, 1):dd/MM/yyyy} – {Today:dd/MM/yyyy}", Tiles(work)["Report_Period"]);
    }

    [Fact]
    public async Task StatementAndAgedInvoices_BalancesAndBuckets()
    {
        using var h = await StartAsync();
        var reports = h.Get<IReportService>();
        var (client, old, fresh) = await LedgerAsync(h);

        // From is ten days back, so the old invoice, issued 40 days ago, is folded into the
        // opening row. Running balance: 300 opening, plus 200 today gives 500, less the 150
        // receipt gives 350.
        var statement = await reports.RunAsync(ReportKind.ClientStatement, new ReportQuery { ClientId = client, From = Today.AddDays(-10) });
        // The opening row carries the old invoice; then today's invoice before today's receipt.
        Assert.Equal([300m, 500m, 350m], statement.Rows.Select(r => (decimal)r[5]));
        // The second row is today's invoice. Its description is the Invoices_Invoice key followed
        // by the invoice number.
        Assert.Equal("Invoices_Invoice " + fresh.Number, statement.Rows[1][1]);
        var tiles = Tiles(statement);
        // Tiles are formatted with three decimals. The credit tile is 150 received minus the 100
        // allocated, which is 50.
        Assert.Equal(("300.000", "200.000", "150.000", "350.000", "50.000"),
            (tiles["Report_OpeningBalance"], tiles["Report_TotalDebit"], tiles["Report_TotalCredit"], tiles["Report_ClosingBalance"], tiles["Finance_Credit"]));
        // A client statement needs a client, and an empty query is refused with an exception
        // rather than an empty table.
        await Assert.ThrowsAsync<InvalidOperationException>(() => reports.RunAsync(ReportKind.ClientStatement, new ReportQuery()));

        // Only To is given, so each invoice's age is measured against today. The rows come oldest
        // first.
        var aged = await reports.RunAsync(ReportKind.AgedInvoices, new ReportQuery { To = Today });
        Assert.Equal([old.Number, fresh.Number], aged.Rows.Select(r => r[0]));
        // The old invoice is 35 days past its due date and still owes 300 − 100 = 200, so it falls
        // in the 31–60 bucket.
        Assert.Equal((35, 200m, "AgeBucket_31_60"), ((int)aged.Rows[0][4], (decimal)aged.Rows[0][5], (string)aged.Rows[0][6]));
        tiles = Tiles(aged);
        // Today's invoice counts as not yet due. Nothing is 1–30 days late, and the total
        // outstanding is 200 + 200 = 400.
        Assert.Equal(("200.000", "200.000", "0.000", "400.000"),
            (tiles["AgeBucket_NotDue"], tiles["AgeBucket_31_60"], tiles["AgeBucket_1_30"], tiles["Report_TotalOutstanding"]));
    }

    [Fact]
    public async Task CollectionsAndExpenses_ForThePeriodAndCategory()
    {
        using var h = await StartAsync();
        var (client, _, _) = await LedgerAsync(h);
        // A billable 20 expense for the client today, and a non-billable 7 dated 60 days back. The
        // 7 falls outside the seven-day window below.
        await h.ExpenseAsync(client, 20);
        await h.ExpenseAsync(null, 7, billable: false, date: Today.AddDays(-60));
        // A third expense of 5 in the translation category, with no date set. It is counted in the
        // week below, giving 20 + 5 = 25.
        Ok(await h.Get<IExpenseService>().CreateAsync(new Expense
        {
            Amount = 5, CategoryId = await h.LookupAsync("ExpenseCategories", "translation"),
        }, null));

        var all = await h.Get<IReportService>().RunAsync(ReportKind.CollectionsExpenses, new ReportQuery { From = Today.AddDays(-7), To = Today });
        // Three rows: the 150 receipt, the 20 expense and the 5 expense. The 7 from 60 days ago is
        // excluded.
        Assert.Equal(3, all.Rows.Count);
        // Net is collections minus expenses: 150 − 25 = 125.
        Assert.Equal(("150.000", "25.000", "125.000"),
            (Tiles(all)["Report_TotalCollections"], Tiles(all)["Report_TotalExpenses"], Tiles(all)["Report_Net"]));
        // The period tile comes first in the summary.
        Assert.Equal("Report_Period", all.Summary[0].Name);

        // Filtering by the court_fees category keeps the 20 expense and drops the translation one.
        // Collections stay at 150, so net becomes 150 − 20 = 130.
        var fees = await h.Get<IReportService>().RunAsync(ReportKind.CollectionsExpenses,
            new ReportQuery { From = Today.AddDays(-7), To = Today, CategoryId = await h.LookupAsync("ExpenseCategories", "court_fees") });
        Assert.Equal(("20.000", "130.000"), (Tiles(fees)["Report_TotalExpenses"], Tiles(fees)["Report_Net"]));
    }

    [Fact]
    public async Task Run_RefusesReportsOfUnavailableModules()
    {
        using var h = await StartAsync();
        var reports = h.Get<IReportService>();
        // With every module on and the administrator signed in, all report kinds are offered, in
        // enum order.
        Assert.Equal(Enum.GetValues<ReportKind>(), reports.AvailableReports);

        // Turning the invoices module off removes both invoice-based reports from the list.
        // Running one is refused with PermissionDeniedException even with an empty query.
        Ok(await h.Get<IModuleService>().SetEnabledAsync("invoices", false));
        Assert.DoesNotContain(ReportKind.AgedInvoices, reports.AvailableReports);
        Assert.DoesNotContain(ReportKind.ClientStatement, reports.AvailableReports);
        await Assert.ThrowsAsync<PermissionDeniedException>(() => reports.RunAsync(ReportKind.AgedInvoices, new ReportQuery()));
    }
}
