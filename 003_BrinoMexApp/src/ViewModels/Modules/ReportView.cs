/*
 * Pairs a report table with its cells already turned into display strings.
 */
using System.Globalization;
using BrinoMex.Core.Finance;
using BrinoMex.Core.Reports;

namespace BrinoMex.App.ViewModels.Modules;

/// <summary>
/// O que o ecrã apresenta: a tabela do relatório e as suas células.
/// </summary>
public sealed class ReportView
{
    public required ReportTable Table { get; init; }
    /// <summary>
    /// Starts empty and has no setter, so rows are added to this list.
    /// </summary>
    public List<string[]> Cells { get; } = [];

    /// <summary>
    /// Times of day are dropped from dates, and "/" takes the current culture's date separator;
    /// integers use the invariant culture, so 1234 shows as "1234" with no grouping.
    /// </summary>
    public static string Format(object? v) => v switch
    {
        null => "",
        decimal d => Money.Format(d),
        DateTime t => t.ToString("dd/MM/yyyy"),
        int i => i.ToString(CultureInfo.InvariantCulture),
        _ => v.ToString() ?? "",
    };
}
