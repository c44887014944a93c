/*
 * Rows are arrays of cells in column order, and rightToLeft sets the sheet direction.
 */
namespace BrinoMex.Core.Export;

public enum ExportKind
{
    Text,
    Number,
    Money,
    Date,
    DateTime
}

public interface ITabularExporter
{
    Task ExportAsync(string path, string sheetTitle, IReadOnlyList<ExportColumn> columns,
        IEnumerable<object?[]> rows, bool rightToLeft);
}
