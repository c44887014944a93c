/*
 * Exports a list or report: asks where to save it (Excel workbook or CSV, by the chosen file's
 * extension) and writes the columns and rows through ITabularExporter, right-to-left when the
 * interface is in Arabic. A cancelled save dialog writes nothing.
 */
using BrinoMex.Core.Abstractions;
using BrinoMex.Core.Export;

namespace BrinoMex.App.Services;

/// <summary>Saves tabular data to a file the user picks.</summary>
public sealed class ExportHelper
{
    private const string Filter = "Excel (*.xlsx)|*.xlsx|CSV (*.csv)|*.csv";

    private readonly ITabularExporter _exporter;
    private readonly IDialogService _dialogs;
    private readonly ITextProvider _text;

    public ExportHelper(ITabularExporter exporter, IDialogService dialogs, ITextProvider text)
    {
        _exporter = exporter;
        _dialogs = dialogs;
        _text = text;
    }

    public async Task ExportAsync(string sheetTitle, string fileBaseName, IReadOnlyList<ExportColumn> columns,
        IEnumerable<object?[]> rows)
    {
        var path = _dialogs.PickSaveFile(Filter, fileBaseName + ".xlsx");
        if (path is null)
            return;
        await _exporter.ExportAsync(path, sheetTitle, columns, rows, _text.IsArabic);
    }
}
