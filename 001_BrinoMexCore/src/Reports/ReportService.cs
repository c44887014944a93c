/*
 * Builds each management report as a ReportTable of localized columns, rows and summary
 * label/value pairs, reading only through the injected services. AvailableReports derives the
 * offered reports from module availability and view permission. RunAsync rechecks that list before
 * dispatching to one builder per report kind. Each builder loads lookup, client and staff names up
 * front so rows carry text rather than ids, then fetches its records, filters and orders them in
 * memory, and appends summary lines last. The builders share no mutable state, since every field
 * is assigned once from the constructor parameters.
 */
using BrinoMex.Core.Abstractions;
using BrinoMex.Core.Cases;
using BrinoMex.Core.Clients;
using BrinoMex.Core.Common;
using BrinoMex.Core.Configuration;
using BrinoMex.Core.Export;
using BrinoMex.Core.Finance;
using BrinoMex.Core.Modules;
using BrinoMex.Core.Security;
using BrinoMex.Core.Sessions;
using BrinoMex.Core.Staff;
using BrinoMex.Core.Tasks;

namespace BrinoMex.Core.Reports;

/// <summary>
/// The production implementation. Every report reads through the existing services.
/// </summary>
public sealed class ReportService(
    ICaseService cases, ISessionService sessions, IInvoiceService invoices, IPaymentService payments,
    IExpenseService expenses, ITaskService tasks, IClientService clients, IStaffService staff,
    ILookupService lookups, IAuthorizationService authz, IModuleService modules, ITextProvider text)
    : IReportService
{
    /// <summary>
    /// The primary-constructor parameters are copied into readonly fields, so no method can swap a
    /// dependency after construction.
    /// </summary>
    private readonly ICaseService _cases = cases;
    private readonly ISessionService _sessions = sessions;
    private readonly IInvoiceService _invoices = invoices;
    private readonly IPaymentService _payments = payments;
    private readonly IExpenseService _expenses = expenses;
    private readonly ITaskService _tasks = tasks;
    private readonly IClientService _clients = clients;
    private readonly IStaffService _staff = staff;
    private readonly ILookupService _lookups = lookups;
    private readonly IAuthorizationService _authz = authz;
    private readonly IModuleService _modules = modules;
    private readonly ITextProvider _text = text;

    /// <summary>A report is offered only when its module is licensed, enabled and viewable.</summary>
    private bool Can(string module) => _modules.IsAvailable(module) && _authz.Can(module, "view");

    /// <summary>
    /// Recomputed on every read, so a change in licensing or permissions shows up on the next call
    /// without any caching.
    /// </summary>
    public IReadOnlyList<ReportKind> AvailableReports
    {
        get
        {
            var list = new List<ReportKind>();
            // Without the reports module nothing is offered at all, whatever the other modules
            // allow.
            if (!Can("reports")) return list;
            if (Can("cases")) list.Add(ReportKind.Cases);
            if (Can("sessions")) list.Add(ReportKind.SessionRoll);
            // The statement merges invoices and receipts, so it needs both modules.
            if (Can("invoices") && Can("payments")) list.Add(ReportKind.ClientStatement);
            if (Can("invoices")) list.Add(ReportKind.AgedInvoices);
            // Either module is enough here, because CollectionsAsync only adds the sections the
            // user may see.
            if (Can("payments") || Can("expenses")) list.Add(ReportKind.CollectionsExpenses);
            if (Can("cases") || Can("sessions") || Can("tasks"))
                list.Add(ReportKind.LawyerProductivity);
            return list;
        }
    }

    /// <summary>
    /// The method is not async, so a forbidden kind throws PermissionDeniedException straight to
    /// the caller rather than inside the returned Task.
    /// </summary>
    public Task<ReportTable> RunAsync(ReportKind kind, ReportQuery q)
    {
        if (!AvailableReports.Contains(kind))
            throw new PermissionDeniedException(_text.Get("Err_Forbidden"));
        // Only six kinds can pass the availability check, so the discard arm is reached only for
        // LawyerProductivity.
        return kind switch
        {
            ReportKind.Cases => CasesAsync(q),
            ReportKind.SessionRoll => RollAsync(q),
            ReportKind.ClientStatement => StatementAsync(q),
            ReportKind.AgedInvoices => AgedAsync(q),
            ReportKind.CollectionsExpenses => CollectionsAsync(q),
            _ => ProductivityAsync(q),
        };
    }

    /// <summary>
    /// Deactivated items are included so records that still point at a retired code keep showing
    /// its name. ToDictionary throws if the service returns the same Id twice.
    /// </summary>
    private async Task<Dictionary<Guid, LookupItem>> LookupMapAsync(string key)
        => (await _lookups.GetItemsAsync(key, includeInactive: true)).ToDictionary(i => i.Id);

    /// <summary>The name of a lookup code, never the bare id.</summary>
    private string Name(IReadOnlyDictionary<Guid, LookupItem> map, Guid? id)
        => id is { } v && map.TryGetValue(v, out var item) ? item.DisplayName(_text.IsArabic) : "";

    /// <summary>
    /// Maps staff id to display name, and is shared by the cases, roll and productivity builders
    /// through their lawyer columns.
    /// </summary>
    private async Task<Dictionary<Guid, string>> StaffNamesAsync()
        => (await _staff.GetOptionsAsync()).ToDictionary(s => s.Id, s => s.Name);

    // ---- Cases report: cases opened in the range, with a breakdown by status ----

    private async Task<ReportTable> CasesAsync(ReportQuery q)
    {
        // All lookups are loaded once before the rows, so resolving a name per row is a dictionary
        // hit rather than a query.
        var types = await LookupMapAsync("CaseTypes");
        var statuses = await LookupMapAsync("CaseStatuses");
        var courts = await LookupMapAsync("Courts");
        var clientNames = await _clients.GetNamesAsync();
        var staffNames = await StaffNamesAsync();

        // A missing bound becomes MinValue or MaxValue, so an open-ended range still compares.
        // Comparing date parts means a case opened at 15:00 on the To day is still included.
        var from = q.From?.Date ?? DateTime.MinValue;
        var to = q.To?.Date ?? DateTime.MaxValue;

        // The service filters by ids only, and the opening-date range is applied afterwards in
        // memory.
        var rows = (await _cases.SearchAsync(new CaseQuery
                   {
                       StatusId = q.StatusId, TypeId = q.TypeId,
                       LawyerId = q.LawyerId, CourtId = q.CourtId, ClientId = q.ClientId,
                   }))
            .Where(c => c.OpenDate.Date >= from && c.OpenDate.Date <= to)
            .OrderBy(c => c.Number)
            .ToList();

        var table = new ReportTable { Title = _text.Get("Report_Cases") };
        table.Columns.AddRange([
            new(_text.Get("Field_CaseNumber"), ExportKind.Text, 1.1), new(_text.Get("Field_Subject"), ExportKind.Text, 2.0),
            new(_text.Get("Field_Client"), ExportKind.Text, 1.5), new(_text.Get("Field_CaseType"), ExportKind.Text, 1.0),
            new(_text.Get("Field_CaseStatus"), ExportKind.Text, 1.0), new(_text.Get("Field_ResponsibleLawyer"), ExportKind.Text, 1.3),
            new(_text.Get("Field_Court"), ExportKind.Text, 1.3), new(_text.Get("Field_AutomatedNumber"), ExportKind.Text, 1.0),
            new(_text.Get("Field_OpenDate"), ExportKind.Date, 0.9),
        ]);
        // Each row's values must stay in the same order as the columns above. An unknown client or
        // lawyer shows as an empty cell.
        foreach (var c in rows)
            table.Rows.Add([
                c.Number, c.Subject, clientNames.GetValueOrDefault(c.ClientId, ""),
                Name(types, c.TypeId), Name(statuses, c.StatusId),
                c.ResponsibleLawyerId is { } l ? staffNames.GetValueOrDefault(l, "") : "",
                Name(courts, c.CurrentStage?.CourtId), c.CurrentStage?.AutomatedNumber, c.OpenDate,
            ]);

        // Cases by status — the breakdown a firm reads first.
        foreach (var group in rows.GroupBy(c => Name(statuses, c.StatusId)).OrderByDescending(g => g.Count()))
            table.Summary.Add((string.IsNullOrEmpty(group.Key) ? "—" : group.Key, group.Count().ToString()));
        // The total follows the per-status lines, which are ordered from the largest group down,
        // and it equals the sum of their counts.
        table.Summary.Add((_text.Get("Report_TotalCases"), rows.Count.ToString()));
        return table;
    }

    // ---- Daily session roll ----

    private async Task<ReportTable> RollAsync(ReportQuery q)
    {
        // With no dates the roll covers today only, because To defaults to From.
        var from = (q.From ?? DateTime.Today).Date;
        var to = (q.To ?? from).Date;
        // Swapped bounds are reordered rather than rejected. The cap below then limits the range,
        // for example 1 March to 15 April has 45 days, so To becomes 1 April and 32 calendar days
        // are read.
        if (to < from) (from, to) = (to, from);
        // A roll is read one working-day at a time; a reversed or unbounded range would be a
        // year-long query the operator never meant to run.
        if ((to - from).TotalDays > MaxRollDays) to = from.AddDays(MaxRollDays);

        // The lookup names are resolved here so the table carries text, never ids.
        var courts = await LookupMapAsync("Courts");
        // Circuits are resolved alongside courts so the court cell can show both.
        var circuits = await LookupMapAsync("Circuits");
        var types = await LookupMapAsync("SessionTypes");
        var staffNames = await StaffNamesAsync();

        var table = new ReportTable { Title = _text.Get("Sessions_Roll") };
        table.Columns.AddRange([
            new(_text.Get("Field_SessionDate"), ExportKind.Date, 0.9), new(_text.Get("Field_Time"), ExportKind.Text, 0.6),
            new(_text.Get("Field_Court"), ExportKind.Text, 1.4), new(_text.Get("Field_CaseNumber"), ExportKind.Text, 1.1),
            new(_text.Get("Field_AutomatedNumber"), ExportKind.Text, 1.0), new(_text.Get("Field_Client"), ExportKind.Text, 1.3),
            new(_text.Get("Cases_Opponents"), ExportKind.Text, 1.3), new(_text.Get("Field_SessionType"), ExportKind.Text, 1.0),
            new(_text.Get("Field_AttendingLawyer"), ExportKind.Text, 1.1), new(_text.Get("Sessions_PreviousDecision"), ExportKind.Text, 1.8),
        ]);
        // Counted as rows are added, since the roll is filled day by day and never held as one
        // list.
        var count = 0;
        // A working-day range is at most a few weeks, so one roll query per day is a few dozen
        // round-trips at most — and it keeps every join (court, team, client, opponent, automated
        // number) in the one place the product already has it.
        for (var day = from; day <= to; day = day.AddDays(1))
        {
            // Each day's roll is filtered by the optional lawyer and court, and rows follow
            // whatever order the service returns within a day.
            foreach (var line in await _sessions.GetRollAsync(day, q.LawyerId, q.CourtId))
            {
                // Empty names are dropped before joining, so the cell reads "Court / Circuit",
                // just one of them, or empty, and never a stray separator.
                var court = string.Join(" / ",
                    new[] { Name(courts, line.Session.CourtId), Name(circuits, line.Session.CircuitId) }
                        .Where(x => x.Length > 0));
                // The date column gets the date part only, while the time goes into its own text
                // column as 24-hour HH:mm.
                table.Rows.Add([
                    line.Session.Date.Date, line.Session.Date.ToString("HH:mm"), court,
                    line.Case.Number, line.AutomatedNumber, line.ClientName, line.Opponents,
                    Name(types, line.Session.TypeId),
                    line.Session.AttendingLawyerId is { } l ? staffNames.GetValueOrDefault(l, "") : "",
                    line.PreviousDecision,
                ]);
                count++;
            }
        }
        // Shows the clamped and reordered range, so a capped request reports the days actually
        // read.
        table.Summary.Add((_text.Get("Report_Period"),
            $"{from:dd/MM/yyyy} – {to:dd/MM/yyyy}"));
        table.Summary.Add((_text.Get("Report_TotalSessions"), count.ToString()));
        return table;
    }

    // ---- Client statement: invoices and receipts, with a running balance ----

    private async Task<ReportTable> StatementAsync(ReportQuery q)
    {
        // A statement is per client, and running it without one fails with a localized message.
        if (q.ClientId is not { } clientId)
            throw new InvalidOperationException(_text.Get("Err_ClientRequired"));
        // A null From means no opening row and every earlier movement appears individually. To
        // defaults to the last representable date.
        var from = q.From?.Date;
        var to = q.To?.Date ?? DateTime.MaxValue.Date;

        // Order ranks an invoice (0) before a receipt (1) on the same day, so the balance rises
        // before it falls.
        var movements = new List<(DateTime Date, int Order, string Document, string Narration, decimal Debit, decimal Credit)>();

        // Each invoice becomes a debit of its total. Its narration is at most the first three line
        // descriptions, joined with an Arabic comma.
        foreach (var entry in await _invoices.SearchAsync(new InvoiceQuery { ClientId = clientId }))
        {
            // Cancelled invoices are kept for the record but carry no money,
            // and a draft was never an obligation — neither belongs in a statement.
            if (entry.Invoice.State != InvoiceState.Issued) continue;
            // Only an issued invoice is an obligation; a receipt is money received.
            movements.Add((entry.Invoice.IssueDate.Date, 0,
                _text.Get("Invoices_Invoice") + " " + entry.Invoice.Number,
                string.Join("، ", entry.Invoice.Lines.Select(l => l.Description).Take(3)),
                entry.Totals.Total, 0));
        }
        // Cancelled receipts are excluded by the query, and each receipt becomes a credit with its
        // reference as narration.
        foreach (var r in await _payments.SearchAsync(new PaymentQuery { ClientId = clientId, IncludeCancelled = false }))
            movements.Add((r.Date.Date, 1,
                _text.Get("Payments_Receipt") + " " + r.Number, r.Reference ?? "", 0, r.Amount));

        // LINQ ordering is stable, so movements of the same date and kind keep the order the
        // services returned.
        movements = movements.OrderBy(m => m.Date).ThenBy(m => m.Order).ToList();

        var table = new ReportTable { Title = _text.Get("Report_ClientStatement") };
        table.Columns.AddRange([
            new(_text.Get("Report_Date"), ExportKind.Date, 0.9), new(_text.Get("Report_Document"), ExportKind.Text, 1.5),
            new(_text.Get("Field_Description"), ExportKind.Text, 2.0), new(_text.Get("Report_Debit"), ExportKind.Money, 1.0),
            new(_text.Get("Report_Credit"), ExportKind.Money, 1.0), new(_text.Get("Report_Balance"), ExportKind.Money, 1.0),
        ]);

        // The opening balance is everything before the range, folded into a single row.
        var opening = from is { } f ? movements.Where(m => m.Date < f).Sum(m => m.Debit - m.Credit) : 0m;
        // The opening row has blank debit and credit cells and carries only the rounded opening
        // balance. For example, an invoice of 1000 on 5 Jan and a receipt of 400 on 20 Jan give
        // 600 when From is 1 Feb.
        if (from is { } shownFrom)
            table.Rows.Add([
                shownFrom, _text.Get("Report_OpeningBalance"), "", null, null, Money.Round(opening)
            ]);

        // The running balance starts from the opening figure, so each row shows the cumulative
        // position.
        var balance = opening;
        decimal debit = 0, credit = 0;
        // Movements after To are neither listed nor counted in the totals or the balance.
        foreach (var m in movements.Where(m => (from is null || m.Date >= from!.Value) && m.Date <= to))
        {
            // Continuing the example, an invoice of 500 on 3 Feb moves the balance from 600 to
            // 1100.
            balance += m.Debit - m.Credit;
            debit += m.Debit;
            credit += m.Credit;
            // Zero amounts become null, so the unused side of a movement prints blank rather than
            // 0.
            table.Rows.Add([
                m.Date, m.Document, m.Narration,
                m.Debit == 0 ? null : m.Debit, m.Credit == 0 ? null : m.Credit,
                Money.Round(balance),
            ]);
        }

        // Client names are fetched only now, after all the rows are built.
        table.Summary.Add((_text.Get("Field_Client"), (await _clients.GetNamesAsync()).GetValueOrDefault(clientId, "")));
        // The opening summary appears only when a From date produced an opening row.
        if (from is not null) table.Summary.Add((_text.Get("Report_OpeningBalance"), Money.Format(opening)));
        table.Summary.Add((_text.Get("Report_TotalDebit"), Money.Format(debit)));
        table.Summary.Add((_text.Get("Report_TotalCredit"), Money.Format(credit)));
        // The closing balance equals the opening balance plus in-range debits minus in-range
        // credits, matching the last row's balance before rounding.
        table.Summary.Add((_text.Get("Report_ClosingBalance"), Money.Format(balance)));
        // The client credit comes straight from the payments service and plays no part in the
        // balance computed above.
        table.Summary.Add((_text.Get("Finance_Credit"),
            Money.Format(await _payments.GetClientCreditAsync(clientId))));
        return table;
    }

    // ---- Aged invoices: open obligations grouped by overdue bucket ----

    public static string Bucket(int daysOverdue) => daysOverdue switch
    {
        <= 0 => "NotDue",
        <= 30 => "1_30",
        <= 60 => "31_60",
        <= 90 => "61_90",
        _ => "90Plus",
    };

    /// <summary>
    /// Bucket maps a day count to a key that is also used as a text-key suffix. Zero or negative is
    /// NotDue, 30 is 1_30, 31 is 31_60, and 91 is 90Plus.
    /// </summary>
    private async Task<ReportTable> AgedAsync(ReportQuery q)
    {
        // Aging is measured as of To when given, so the report can be rerun for a past date.
        var today = (q.To ?? DateTime.Today).Date;
        var clientNames = await _clients.GetNamesAsync();

        // Days counts from the due date, or from the issue date when there is none, and is
        // negative before it. For example, due 1 March and as of 15 April gives 45 days. The list
        // is sorted most overdue first.
        var entries = (await _invoices.SearchAsync(new InvoiceQuery { OpenOnly = true, ClientId = q.ClientId }))
            .Select(e => (Entry: e, Days: (today - (e.Invoice.DueDate ?? e.Invoice.IssueDate).Date).Days))
            .OrderByDescending(x => x.Days)
            .ToList();

        var table = new ReportTable { Title = _text.Get("Report_AgedInvoices") };
        table.Columns.AddRange([
            new(_text.Get("Field_InvoiceNumber"), ExportKind.Text, 1.1), new(_text.Get("Field_Client"), ExportKind.Text, 1.6),
            new(_text.Get("Field_IssueDate"), ExportKind.Date, 0.9), new(_text.Get("Field_InvoiceDueDate"), ExportKind.Date, 0.9),
            new(_text.Get("Report_DaysOverdue"), ExportKind.Number, 0.7), new(_text.Get("Invoices_Remaining"), ExportKind.Money, 1.0),
            new(_text.Get("Report_AgeBucket"), ExportKind.Text, 1.0),
        ]);
        // The displayed days are clamped to zero, but the bucket uses the raw value, so
        // not-yet-due invoices still land in NotDue.
        foreach (var (e, days) in entries)
            table.Rows.Add([
                e.Invoice.Number, clientNames.GetValueOrDefault(e.Invoice.ClientId, ""), e.Invoice.IssueDate,
                e.Invoice.DueDate, Math.Max(0, days), e.Remaining, _text.Get("AgeBucket_" + Bucket(days)),
            ]);

        // Outstanding balance by age bucket — the figure a firm follows up on.
        foreach (var b in new[] { "NotDue", "1_30", "31_60", "61_90", "90Plus" })
            table.Summary.Add((_text.Get("AgeBucket_" + b),
                Money.Format(entries.Where(x => Bucket(x.Days) == b).Sum(x => x.Entry.Remaining))));
        // The total equals the sum of the five bucket lines, since every entry falls into exactly
        // one bucket.
        table.Summary.Add((_text.Get("Report_TotalOutstanding"), Money.Format(entries.Sum(x => x.Entry.Remaining))));
        return table;
    }

    // ---- Collections and expenses: period totals by method / category ----

    private async Task<ReportTable> CollectionsAsync(ReportQuery q)
    {
        // With no dates the period runs from the first of the current month to today.
        var from = (q.From ?? new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1)).Date;
        var to = (q.To ?? DateTime.Today).Date;
        var methods = await LookupMapAsync("PaymentMethods");
        var categories = await LookupMapAsync("ExpenseCategories");

        var table = new ReportTable { Title = _text.Get("Report_CollectionsExpenses") };
        table.Columns.AddRange([
            new(_text.Get("Report_Section"), ExportKind.Text, 1.0), new(_text.Get("Report_Group"), ExportKind.Text, 1.6),
            new(_text.Get("Report_Count"), ExportKind.Number, 0.6), new(_text.Get("Field_Amount"), ExportKind.Money, 1.0),
        ]);

        decimal collected = 0, spent = 0;
        // Each section is built only when its module is viewable, because the report is offered
        // when either one is.
        if (Can("payments"))
        {
            var receipts = await _payments.SearchAsync(new PaymentQuery { From = from, To = to, IncludeCancelled = false });
            // Grouping is by display name, so receipts with no method or an unknown method fall
            // under "—", and methods sharing a name merge. Groups run from the largest total down.
            foreach (var g in receipts.GroupBy(r => Name(methods, r.MethodId)).OrderByDescending(g => g.Sum(r => r.Amount)))
                table.Rows.Add([_text.Get("Report_Collections"), string.IsNullOrEmpty(g.Key) ? "—" : g.Key,
                    g.Count(), g.Sum(r => r.Amount)]);
            // The section total is taken over all receipts in the period and equals the sum of the
            // group rows.
            collected = receipts.Sum(r => r.Amount);
            table.Summary.Add((_text.Get("Report_TotalCollections"), Money.Format(collected)));
        }
        if (Can("expenses"))
        {
            // The category filter applies to expenses only; receipts above are never filtered by
            // category.
            var expenses = (await _expenses.SearchAsync(
                    new ExpenseQuery { From = from, To = to, CategoryId = q.CategoryId }))
                .Select(e => e.Expense).ToList();
            foreach (var g in expenses.GroupBy(e => Name(categories, e.CategoryId)).OrderByDescending(g => g.Sum(e => e.Amount)))
                table.Rows.Add([_text.Get("Nav_Expenses"), string.IsNullOrEmpty(g.Key) ? "—" : g.Key,
                    g.Count(), g.Sum(e => e.Amount)]);
            spent = expenses.Sum(e => e.Amount);
            table.Summary.Add((_text.Get("Report_TotalExpenses"), Money.Format(spent)));
        }
        // Net is shown only when both sides were computed. Otherwise one of them would be a
        // default zero.
        if (Can("payments") && Can("expenses"))
            table.Summary.Add((_text.Get("Report_Net"), Money.Format(collected - spent)));
        // Inserted at position 0 so the period heads the summary even though it is added last.
        table.Summary.Insert(0, (_text.Get("Report_Period"), $"{from:dd/MM/yyyy} – {to:dd/MM/yyyy}"));
        return table;
    }

    // ---- Lawyer productivity: cases, sessions attended, tasks completed / overdue ----

    private async Task<ReportTable> ProductivityAsync(ReportQuery q)
    {
        // Defaults match the collections report: the current month up to today.
        var from = (q.From ?? new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1)).Date;
        var to = (q.To ?? DateTime.Today).Date;
        // A LawyerId narrows the report to that one person, and without it every staff option gets
        // a row.
        var people = (await _staff.GetOptionsAsync()).Where(s => q.LawyerId is null || s.Id == q.LawyerId).ToList();

        // Every metric here reads the same set for each lawyer — one query per metric up front,
        // not one per lawyer.
        var openCases = Can("cases")
            ? await _cases.SearchAsync(new CaseQuery { Open = true })
            : (IReadOnlyList<BrinoMex.Core.Cases.Case>)[];
        // Sessions are limited to the period, while the open-cases metric is not date-bound.
        var periodSessions = Can("sessions")
            ? await _sessions.SearchAsync(new SessionQuery { From = from, To = to, IncludeCancelled = false })
            : (IReadOnlyList<SessionEntry>)[];
        // Final tasks are included because completed ones are counted below.
        var tasks = Can("tasks")
            ? await _tasks.SearchAsync(new TaskQuery { IncludeFinal = true })
            : (IReadOnlyList<TaskEntry>)[];

        var table = new ReportTable { Title = _text.Get("Report_LawyerProductivity") };
        table.Columns.Add(new(_text.Get("Report_Lawyer"), ExportKind.Text, 1.6));
        // Columns are added under the same Can checks as the row cells below, and the two must
        // stay in step or values shift into the wrong columns.
        if (Can("cases")) table.Columns.Add(new(_text.Get("Report_OpenCases"), ExportKind.Number, 1.0));
        if (Can("sessions"))
        {
            table.Columns.Add(new(_text.Get("Report_SessionsAttended"), ExportKind.Number, 1.0));
            table.Columns.Add(new(_text.Get("Report_DecisionsRecorded"), ExportKind.Number, 1.0));
        }
        if (Can("tasks"))
        {
            table.Columns.Add(new(_text.Get("Report_TasksCompleted"), ExportKind.Number, 1.0));
            table.Columns.Add(new(_text.Get("Report_TasksOverdue"), ExportKind.Number, 1.0));
        }

        foreach (var p in people)
        {
            var row = new List<object?> { p.Name };
            if (Can("cases"))
                row.Add(openCases.Count(c => c.IsAssignedTo(p.Id)));

            if (Can("sessions"))
            {
                // Sessions attended in the period, and of those, how many have an outcome
                // recorded.
                var attended = periodSessions.Where(e => e.Session.AttendingLawyerId == p.Id).ToList();
                row.Add(attended.Count);
                row.Add(attended.Count(e => e.Session.HasOutcome));
            }
            if (Can("tasks"))
            {
                // A completed task counts only if it is final and its completion date falls within
                // the period.
                row.Add(tasks.Count(e => e.Task.AssigneeId == p.Id && e.IsFinal
                                         && e.Task.CompletedAt is { } c && c.Date >= from && c.Date <= to));
                // The overdue count is not limited to the period and reflects the current state of
                // each task.
                row.Add(tasks.Count(e => e.Task.AssigneeId == p.Id && e.IsOverdue));
            }
            // Each person gets one row even when every count is zero.
            table.Rows.Add(row.ToArray());
        }
        table.Summary.Add((_text.Get("Report_Period"), $"{from:dd/MM/yyyy} – {to:dd/MM/yyyy}"));
        return table;
    }

    /// <summary>The widest range the daily roll will read. Guards against swapped or unbounded dates.</summary>
    private const int MaxRollDays = 31;
}
