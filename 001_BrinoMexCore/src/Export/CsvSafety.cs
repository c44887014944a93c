/*
 * Describes export columns and encodes CSV cells that are safe to open in a spreadsheet.
 */
namespace BrinoMex.Core.Export;

/// One column of a data export — a header and a cell kind.
public record ExportColumn(string Header, ExportKind Kind = ExportKind.Text);

/// Protects a CSV when it is opened in a spreadsheet (CSV injection): a cell
/// starting with = + - @ TAB or CR is neutralised with a leading apostrophe.
public static class CsvSafety
{
    static readonly char[] Dangerous = ['=', '+', '-', '@', '\t', '\r'];

    /// A single CSV cell: always quoted, with doubled quotes.
    public static string Cell(string value)
    {
        string v = value ?? "";
        // Only the first character is checked: "=SUM(A1)" becomes "'=SUM(A1)", and is then
        // returned as "\"'=SUM(A1)\"". A null value yields an empty quoted cell.
        if (v.Length > 0 && Dangerous.Contains(v[0])) v = "'" + v;
        return "\"" + v.Replace("\"", "\"\"") + "\"";
    }
}
