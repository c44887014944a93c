/*
 * Writes a list or report to a file: an Excel workbook through ClosedXML, or a CSV when the chosen
 * name ends in .csv. The workbook has one sheet named from the title, a bold header row and cells
 * typed by each column's ExportKind (numbers, money with three decimals, dates), right to left
 * when asked. The CSV is UTF-8 with a byte order mark so that a spreadsheet reads Arabic, and
 * every cell goes through CsvSafety.Cell.
 */
using System.Globalization;
using System.Text;
using BrinoMex.Core.Export;
using ClosedXML.Excel;

namespace BrinoMex.Infrastructure.Reporting;

/// <summary>Exports rows of cells to .xlsx or .csv.</summary>
public sealed class TabularExporter : ITabularExporter
{
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    public Task ExportAsync(string path, string sheetTitle, IReadOnlyList<ExportColumn> columns,
        IEnumerable<object?[]> rows, bool rightToLeft) =>
        string.Equals(Path.GetExtension(path), ".csv", StringComparison.OrdinalIgnoreCase)
            ? WriteCsvAsync(path, columns, rows)
            : Task.Run(() => WriteWorkbook(path, sheetTitle, columns, rows, rightToLeft));

    private static Task WriteCsvAsync(string path, IReadOnlyList<ExportColumn> columns, IEnumerable<object?[]> rows)
    {
        var sb = new StringBuilder();
        sb.Append(string.Join(",", columns.Select(c => CsvSafety.Cell(c.Header)))).Append("\r\n");
        foreach (var row in rows)
            sb.Append(string.Join(",", columns.Select((c, i) => CsvSafety.Cell(CsvText(At(row, i), c.Kind))))).Append("\r\n");
        return File.WriteAllTextAsync(path, sb.ToString(), new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
    }

    private static void WriteWorkbook(string path, string sheetTitle, IReadOnlyList<ExportColumn> columns,
        IEnumerable<object?[]> rows, bool rightToLeft)
    {
        using var workbook = new XLWorkbook();
        var sheet = workbook.Worksheets.Add(SheetName(sheetTitle));
        sheet.RightToLeft = rightToLeft;
        for (int c = 0; c < columns.Count; c++)
            sheet.Cell(1, c + 1).Value = columns[c].Header;
        sheet.Row(1).Style.Font.Bold = true;
        int r = 2;
        foreach (var row in rows)
        {
            for (int c = 0; c < columns.Count; c++)
                SetCell(sheet.Cell(r, c + 1), At(row, c), columns[c].Kind);
            r++;
        }
        sheet.SheetView.FreezeRows(1);
        sheet.Columns().AdjustToContents();
        workbook.SaveAs(path);
    }

    /// <summary>A number, money or date cell holds its typed value and format; anything else, or
    /// a value of another type, is written as text.</summary>
    private static void SetCell(IXLCell cell, object? value, ExportKind kind)
    {
        if (value is null) return;
        var date = AsDate(value);
        switch (kind)
        {
            case ExportKind.Number or ExportKind.Money when IsNumber(value):
                cell.Value = Convert.ToDouble(value, Invariant);
                if (kind == ExportKind.Money) cell.Style.NumberFormat.Format = "#,##0.000";
                break;
            case ExportKind.Date or ExportKind.DateTime when date is not null:
                cell.Value = date.Value;
                cell.Style.DateFormat.Format = kind == ExportKind.Date ? "dd/MM/yyyy" : "dd/MM/yyyy HH:mm";
                break;
            default:
                cell.Value = Convert.ToString(value, CultureInfo.CurrentCulture) ?? "";
                break;
        }
    }

    private static string CsvText(object? value, ExportKind kind) => value switch
    {
        null => "",
        _ when kind == ExportKind.Date && AsDate(value) is { } d => d.ToString("yyyy-MM-dd", Invariant),
        _ when kind == ExportKind.DateTime && AsDate(value) is { } d => d.ToString("yyyy-MM-dd HH:mm", Invariant),
        _ when kind is ExportKind.Number or ExportKind.Money && IsNumber(value) => Convert.ToString(value, Invariant) ?? "",
        _ => Convert.ToString(value, CultureInfo.CurrentCulture) ?? "",
    };

    private static object? At(object?[] row, int i) => i < row.Length ? row[i] : null;

    private static bool IsNumber(object value) =>
        value is byte or short or int or long or float or double or decimal;

    private static DateTime? AsDate(object? value) => value switch
    {
        DateTime d => d,
        DateOnly d => d.ToDateTime(TimeOnly.MinValue),
        DateTimeOffset d => d.LocalDateTime,
        _ => null,
    };

    /// <summary>Excel's rules: at most 31 characters, none of : \ / ? * [ ], no apostrophe at
    /// either end, not blank.</summary>
    private static string SheetName(string title)
    {
        var name = string.Concat((title ?? "").Where(ch => !":\\/?*[]".Contains(ch))).Trim().Trim('\'');
        if (name.Length > 31) name = name[..31].Trim().TrimEnd('\'');
        return name.Length == 0 ? "Sheet1" : name;
    }
}
