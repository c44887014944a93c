/*
 * Lists the report kinds a service offers and runs one of them with a ReportQuery, producing a
 * ReportTable.
 */
namespace BrinoMex.Core.Reports;

/** Předdefinované agregační přehledy. */
public enum ReportKind
{
    Cases,
    SessionRoll,
    ClientStatement,
    AgedInvoices,
    CollectionsExpenses,
    LawyerProductivity,
}

public interface IReportService
{
    IReadOnlyList<ReportKind> AvailableReports { get; }
    Task<ReportTable> RunAsync(ReportKind kind, ReportQuery query);
}
