/*
 * Exports through the program's exporter: a report's rows to .xlsx (sheet named from the title,
 * header row, typed cells, right to left) and to .csv (quoted cells, formula-looking text
 * neutralised); numbers, money and the sheet-name rules.
 */
using BrinoMex.Core.Export;
using BrinoMex.Core.Reports;
using BrinoMex.Tests.Support;
using BrinoMex.Tests.Templates;
using ClosedXML.Excel;

namespace BrinoMex.Tests.Export;

public class TabularExporterTests
{
    [Fact]
    public async Task ReportRows_GoToXlsxAndCsv()
    {
        using var host = new TestHost();
        await host.SignInAdminAsync();
        // The first text comes out in the third column and the second in the column headed
        // Field_Subject, so both cases of formula-looking text (a leading '=' and a leading '-')
        // reach the export.
        var (_, @case) = await TemplateServiceTests.NewCaseAsync(host, "-2 سالم", "=HYPERLINK(\"x\")");
        var table = await host.Get<IReportService>().RunAsync(ReportKind.Cases, new ReportQuery());
        var columns = table.Columns.Select(c => new ExportColumn(c.Header, c.Kind)).ToList();
        var exporter = host.Get<ITabularExporter>();
        var xlsx = Path.Combine(host.Paths.Root, "BRINOMEX-report.xlsx");
        // The extension is upper case, yet the lines read back below are CSV, so the format is
        // chosen from the extension whatever its case.
        var csv = Path.Combine(host.Paths.Root, "BRINOMEX-report.CSV");

        await exporter.ExportAsync(xlsx, table.Title, columns, table.Rows, rightToLeft: true);
        await exporter.ExportAsync(csv, table.Title, columns, table.Rows, rightToLeft: true);

        using (var book = new XLWorkbook(xlsx))
        {
            var sheet = book.Worksheet(1);
            // Row 1 holds the headers, so the single case fills row 2, and the last used row is 2.
            Assert.Equal(("Report_Cases", true), (sheet.Name, sheet.RightToLeft));
            Assert.Equal("Field_CaseNumber", sheet.Cell(1, 1).GetString());
            // In the workbook the formula text is written as a plain string: it reads back
            // unchanged and HasFormula is false.
            Assert.Equal("=HYPERLINK(\"x\")", sheet.Cell(2, 2).GetString());
            Assert.False(sheet.Cell(2, 2).HasFormula);
            Assert.Equal(@case.OpenDate, sheet.Cell(2, 9).GetDateTime());
            Assert.Equal(2, sheet.LastRowUsed()!.RowNumber());
        }
        var lines = File.ReadAllLines(csv);
        Assert.Equal(2, lines.Length);
        Assert.StartsWith("\"Field_CaseNumber\",\"Field_Subject\"", lines[0]);
        // CSV wraps every cell in double quotes and doubles any quote inside a cell. Text starting
        // with '=' or '-' gets a leading apostrophe, so "-2 سالم" becomes "'-2 سالم". No comma
        // appears in the first three cells, so splitting on ',' gives them back whole.
        Assert.Equal($"\"{@case.Number}\",\"'=HYPERLINK(\"\"x\"\")\",\"'-2 سالم\"", string.Join(",", lines[1].Split(',')[..3]));
        Assert.EndsWith($",\"{@case.OpenDate:yyyy-MM-dd}\"", lines[1]);
        // The file starts with the UTF-8 byte order mark, which lets spreadsheet programs read the
        // Arabic text correctly.
        Assert.Equal([0xEF, 0xBB, 0xBF], File.ReadAllBytes(csv)[..3]);
    }

    [Fact]
    public async Task Xlsx_TypesNumbersAndMoney_NamesSheetByExcelRules()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "list.xlsx");
        // The second row is shorter than the column list, and its Number cell holds text. The
        // third column has no kind, so it takes the default.
        await new BrinoMex.Infrastructure.Reporting.TabularExporter().ExportAsync(path,
            "'Invoices: [2026/Q1] * due? all the overdue ones'",
            [new("Count", ExportKind.Number), new("Total", ExportKind.Money), new("Note")],
            [[3, 1234.5m, null], ["n/a", null]], rightToLeft: false);

        using var book = new XLWorkbook(path);
        var sheet = book.Worksheet(1);
        // Excel caps sheet names at 31 characters and forbids : \ / ? * [ ] and a leading or
        // trailing apostrophe. Stripping the apostrophes, ':', '[', ']', '/', '*' and '?' gives
        // "Invoices 2026Q1  due all the overdue ones", with two spaces where " * " was. Cutting
        // that to 31 characters ends at "ov".
        Assert.Equal("Invoices 2026Q1  due all the ov", sheet.Name);
        Assert.False(sheet.RightToLeft);
        Assert.Equal(XLDataType.Number, sheet.Cell(2, 1).DataType);
        Assert.Equal(1234.5, sheet.Cell(2, 2).GetDouble());
        // Money cells keep their numeric value and show three decimal places with thousands
        // separators.
        Assert.Equal("#,##0.000", sheet.Cell(2, 2).Style.NumberFormat.Format);
        Assert.True(sheet.Cell(2, 3).IsEmpty());
        // Text in a Number column is kept as text, and null, or a cell missing from a short row,
        // leaves the cell empty.
        Assert.Equal("n/a", sheet.Cell(3, 1).GetString());
    }
}
