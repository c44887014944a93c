/*
 * Runs law-office reports from a catalog that the report service supplies, and shows each run as a
 * formatted grid with summary tiles that can be exported or previewed for print. LoadAsync must
 * run first: it fills the catalog and every filter list, resets each filter to its leading "all"
 * entry and selects the first report. Choosing a report clears the last result and sets its
 * default period. Each ReportOption flag decides which filters go into the query and which appear
 * on the printed filter line. Print reuses the cell strings formatted during the run, while export
 * passes the raw rows.
 */
using System.Collections.ObjectModel;
using BrinoMex.App.Services;
using BrinoMex.App.ViewModels.Settings;
using BrinoMex.Core.Clients;
using BrinoMex.Core.Configuration;
using BrinoMex.Core.Export;
using BrinoMex.Core.Reports;
using BrinoMex.Core.Staff;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BrinoMex.App.ViewModels.Modules;

/// <summary>
/// The reports hub: a report selects its filter fields, runs to a
/// results grid, and prints or exports through the shared export helper; the
/// chosen filters are repeated on both.
/// </summary>
public sealed partial class ReportsViewModel : ViewModelBase, IPageViewModel
{
    /// <summary>
    /// Services injected through the constructor and held for the object's lifetime.
    /// </summary>
    private readonly IReportService reports;
    private readonly IClientService clients;
    private readonly IStaffService staff;
    private readonly ILookupService lookups;
    private readonly IPrintService print;
    private readonly ExportHelper export;
    private readonly LocalizationService localization;

    public ReportsViewModel(UiContext ui, IReportService reports, IClientService clients, IStaffService staff,
        ILookupService lookups, IPrintService print, ExportHelper export, LocalizationService localization) : base(ui)
    {
        this.reports = reports;
        this.clients = clients;
        this.staff = staff;
        this.lookups = lookups;
        this.print = print;
        this.export = export;
        this.localization = localization;
    }

    public string Title => T("Nav_Reports");

    /// <summary>The report catalog (AVAILABLE-REPORTS).</summary>
    public ObservableCollection<ReportOption> Reports { get; } = [];

    /// <summary>
    /// Entry 0 is always the "all clients" choice with a null Id, and Query and FilterText treat it
    /// as no client filter.
    /// </summary>
    public ObservableCollection<CaseChoice> ClientOptions { get; } = [];

    public ObservableCollection<StaffPick> LawyerOptions { get; } = [];

    /// <summary>
    /// Each lookup list is rebuilt by LoadLookup with an "all" entry first, which Id turns into a
    /// null filter.
    /// </summary>
    public ObservableCollection<LookupOption> CourtOptions { get; } = [];

    public ObservableCollection<LookupOption> StatusOptions { get; } = [];

    public ObservableCollection<LookupOption> TypeOptions { get; } = [];

    public ObservableCollection<LookupOption> CategoryOptions { get; } = [];

    // ----- filter fields -------------------------------------------------------

    [ObservableProperty] private ReportOption? selected;

    /// <summary>
    /// The same period fields serve every report, and only the flags of Selected decide whether
    /// From, To or both are used.
    /// </summary>
    [ObservableProperty] private DateTime? from;

    [ObservableProperty] private DateTime? to;

    [ObservableProperty] private CaseChoice? client;

    [ObservableProperty] private StaffPick? lawyer;

    [ObservableProperty] private LookupOption? court;

    [ObservableProperty] private LookupOption? status;

    [ObservableProperty] private LookupOption? type;

    [ObservableProperty] private LookupOption? category;

    // ----- results -------------------------------------------------------------

    /// <summary>The last run result; null until a report has been run.</summary>
    [ObservableProperty] private ReportView? result;

    /// <summary>"N rows" once run, nothing before.</summary>
    [ObservableProperty] private string resultInfo = "";

    /// <summary>The filter line captured when the last result was produced.</summary>
    private string resultFilters = "";

    /// <summary>The summary tiles of the last run.</summary>
    public ObservableCollection<DetailField> Summary { get; } = [];

    /// <summary>False until the report catalog is loaded; the caller hides the
    /// filter form and shows the "not available" banner in that case.</summary>
    public bool HasReports => Reports.Count > 0;

    /// <summary>
    /// Any change of report discards the previous grid, tiles, row count and error, because they
    /// belong to the old report.
    /// </summary>
    partial void OnSelectedChanged(ReportOption? value)
    {
        Result = null;
        Summary.Clear();
        ResultInfo = "";
        ErrorMessage = null;

        // Period opening state: this month..today for the period
        // reports, none-to-date for aged invoices, today for the roll.
        if (value is null) return;
        // This is day 1 of the current month and is used only by the period reports below. Every
        // report kind not listed gets both dates null.
        var monthStart = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        (From, To) = value.Kind switch
        {
            ReportKind.SessionRoll => (DateTime.Today, DateTime.Today),
            ReportKind.AgedInvoices => ((DateTime?)null, DateTime.Today),
            ReportKind.CollectionsExpenses or ReportKind.LawyerProductivity => (monthStart, DateTime.Today),
            _ => ((DateTime?)null, (DateTime?)null)
        };
    }

    /// <summary>
    /// The selected report is assigned last, so OnSelectedChanged runs after all option lists and
    /// filter defaults are in place.
    /// </summary>
    public async Task LoadAsync()
    {
        await RunAsync(async () =>
        {
            // The language flag is read once and used by LoadLookup to pick each item's display
            // name.
            bool ar = localization.IsArabic;
            Reports.Clear();
            // The catalog follows the order the service returns. Any kind not listed below falls
            // through to the lawyer-productivity option.
            foreach (var kind in reports.AvailableReports)
                Reports.Add(kind switch
                {
                    ReportKind.Cases => new ReportOption(kind, T("Report_Cases"), T("Report_CasesDesc"),
                        Period: true, Client: true, CaseFilters: true, Court: true, Lawyer: true),
                    ReportKind.SessionRoll => new ReportOption(kind, T("Sessions_Roll"), T("Report_RollDesc"),
                        Period: true, Court: true, Lawyer: true),
                    ReportKind.ClientStatement => new ReportOption(kind, T("Report_ClientStatement"),
                        T("Report_StatementDesc"), Period: true, Client: true, ClientRequired: true),
                    ReportKind.AgedInvoices => new ReportOption(kind, T("Report_AgedInvoices"),
                        T("Report_AgedDesc"), AsOf: true, Client: true),
                    ReportKind.CollectionsExpenses => new ReportOption(kind, T("Report_CollectionsExpenses"),
                        T("Report_CollectionsDesc"), Period: true, Category: true),
                    _ => new ReportOption(kind, T("Report_LawyerProductivity"), T("Report_ProductivityDesc"),
                        Period: true, Lawyer: true)
                });
            // HasReports is computed from Reports rather than stored, so its change has to be
            // raised by hand for the banner binding.
            OnPropertyChanged(nameof(HasReports));

            ClientOptions.Clear();
            ClientOptions.Add(new CaseChoice(null, T("Cases_AllClients")));
            foreach (var item in await clients.GetOptionsAsync())
                ClientOptions.Add(new CaseChoice(item.Id, item.ToString()));

            LawyerOptions.Clear();
            LawyerOptions.Add(new StaffPick(null, T("Sessions_AllLawyers")));
            foreach (var item in await staff.GetOptionsAsync())
                LawyerOptions.Add(new StaffPick(item.Id, item.Name));

            // Inactive lookup items are requested as well and listed after the "all" entry.
            async Task LoadLookup(ObservableCollection<LookupOption> target, string key, string allKey)
            {
                target.Clear();
                target.Add(new LookupOption(Guid.Empty, T(allKey)));
                foreach (var item in await lookups.GetItemsAsync(key, includeInactive: true))
                    target.Add(new LookupOption(item.Id, item.DisplayName(ar)));
            }
            await LoadLookup(CourtOptions, "Courts", "Sessions_AllCourts");
            await LoadLookup(StatusOptions, "CaseStatuses", "Cases_AllStatuses");
            await LoadLookup(TypeOptions, "CaseTypes", "Cases_AllTypes");
            await LoadLookup(CategoryOptions, "ExpenseCategories", "Expenses_AllCategories");

            // Index 0 exists in every list because each was just cleared and given its "all" entry
            // first, so this resets all filters to no filter.
            Client = ClientOptions[0];
            Lawyer = LawyerOptions[0];
            Court = CourtOptions[0];
            Status = StatusOptions[0];
            Type = TypeOptions[0];
            Category = CategoryOptions[0];
            // No report is hard-coded; the first available one opens.
            Selected = Reports.FirstOrDefault();
        });
    }

    /// <summary>
    /// Returns null both for a missing option and for the leading "all" entry, so that choice sends
    /// no filter.
    /// </summary>
    private static Guid? Id(LookupOption? option) =>
        option is null || option.Id == Guid.Empty ? null : option.Id;

    /// <summary>
    /// Requires Selected to be set. A filter the report does not use is sent as null even if a
    /// value is still set from another report. For aged invoices (AsOf only), From is dropped and
    /// To is sent as the as-of date.
    /// </summary>
    private ReportQuery Query()
    {
        var option = Selected!;
        return new ReportQuery
        {
            From = option.Period ? From : null,
            To = option.Period || option.AsOf ? To : null,
            ClientId = option.Client ? Client?.Id : null,
            LawyerId = option.Lawyer ? Lawyer?.Id : null,
            CourtId = option.Court ? Id(Court) : null,
            StatusId = option.CaseFilters ? Id(Status) : null,
            TypeId = option.CaseFilters ? Id(Type) : null,
            CategoryId = option.Category ? Id(Category) : null
        };
    }

    /// <summary>The filter line repeated on both the grid and the print copy.</summary>
    private string FilterText()
    {
        // Builds one " · "-joined line from only the filters this report uses and that hold a real
        // value. For example, with no start date and an end date it gives "… – " followed by the
        // end date.
        var option = Selected!;
        var parts = new List<string>();
        if (option.Period && (From is not null || To is not null))
            parts.Add((From?.ToString("dd/MM/yyyy") ?? "…") + " – " + (To?.ToString("dd/MM/yyyy") ?? "…"));
        // Aged invoices show their end date as an "as of" phrase instead of a range.
        if (option.AsOf && To is { } asOf)
            parts.Add(Text.Format("Report_AsOf", asOf.ToString("dd/MM/yyyy")));
        // A client or lawyer with a null Id is the "all" entry and is left off the line.
        if (option.Client && Client?.Id is not null) parts.Add(Client.Name);
        if (option.Lawyer && Lawyer?.Id is not null) parts.Add(Lawyer.Name);
        if (option.Court && Id(Court) is not null) parts.Add(Court!.Name);
        if (option.CaseFilters && Id(Status) is not null) parts.Add(Status!.Name);
        if (option.CaseFilters && Id(Type) is not null) parts.Add(Type!.Name);
        if (option.Category && Id(Category) is not null) parts.Add(Category!.Name);
        return string.Join(" · ", parts);
    }

    /// <summary>
    /// Runs through RunAsync. It does nothing without a selected report, or when HasInvalidInput
    /// reports a problem.
    /// </summary>
    [RelayCommand]
    private Task RunReportAsync()
    {
        return RunAsync(async () =>
        {
            if (Selected is null || HasInvalidInput()) return;
            // The client statement is the only catalog entry with ClientRequired, so picking "all
            // clients" stops here with an error.
            if (Selected.ClientRequired && Client?.Id is null)
            {
                ErrorMessage = T("Err_ClientRequired");
                return;
            }

            // Every cell is formatted once through ReportView.Format, and Print reuses those
            // strings so the printed copy matches the grid.
            var table = await reports.RunAsync(Selected.Kind, Query());
            var view = new ReportView { Table = table };
            foreach (var row in table.Rows)
                view.Cells.Add(row.Select(ReportView.Format).ToArray());
            // The summary tiles are filled from the table's summary pairs, taking each label and
            // value in that order.
            DetailFields.Fill(Summary, table.Summary.Select(s => new DetailField(s.Item1, s.Item2)));
            resultFilters = FilterText();
            Result = view;
            // The row count is set only after a successful run. Before any run it stays empty.
            ResultInfo = Text.Format("Report_RowCount", table.Rows.Count);
        });
    }

    // ----- export / print -------------------------------------------------

    [RelayCommand]
    private Task ExportAsync()
    {
        // Exports the last run's table, not the current filters, and does nothing before a report
        // has run.
        return RunAsync(async () =>
        {
            if (Result is null) return;
            var table = Result.Table;
            // Rows are passed unformatted, and each column carries its Kind so the export helper
            // can handle the values by type.
            await export.ExportAsync(table.Title, "BRINOMEX-report",
                table.Columns.Select(c => new ExportColumn(c.Header, c.Kind)).ToList(), table.Rows);
        });
    }

    /// <summary>
    /// Works from the last result and its preformatted cells. The title block carries the filter
    /// line captured when that result was produced.
    /// </summary>
    [RelayCommand]
    private void Print()
    {
        if (Result is null) return;
        var table = Result.Table;
        var document = print.NewDocument().Title(table.Title, resultFilters);
        // An empty result prints a no-rows note instead of an empty grid. More than seven columns
        // lowers the last grid argument from 10.5 to 9.5, so eight columns give 9.5 and seven give
        // 10.5.
        if (table.Rows.Count == 0)
            document.Text(T("Report_NoRows"));
        else
            document.Grid(table.Columns.Select(c => c.Header).ToList(),
                Result.Cells.Select(r => (IReadOnlyList<string>)r).ToList(),
                table.Columns.Select(c => c.Width).ToList(),
                table.Columns.Count > 7 ? 9.5 : 10.5);
        // The summary section is added only when the run produced tiles.
        if (Summary.Count > 0)
            document.Section(T("Report_Summary")).Fields(Summary.Select(s => (s.Label, s.Value)));
        // Opens a preview titled with the report's title, without printing directly.
        print.Preview(table.Title, document);
    }
}
