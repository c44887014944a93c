/*
 * Wraps a TaxRate for the tax grid, exposing its names, flags and a percent string.
 */
using System.Globalization;
using BrinoMex.Core.Finance;

namespace BrinoMex.App.ViewModels.Settings;

/// <summary>One row of the tax-rate grid: the rate plus its display
/// strings.</summary>
public sealed record TaxRateRow(TaxRate Rate)
{
    public string Name => Rate.NameAr;
    public string NameEn => Rate.NameEn;
    /// <summary>
    /// Invariant culture keeps a dot separator whatever the UI language. For example, 15 shows as
    /// "15%" and 12.3456 as "12.346%".
    /// </summary>
    public string PercentText => Rate.Percent.ToString("0.###", CultureInfo.InvariantCulture) + "%";
    public bool IsActive => Rate.IsActive;
    public bool IsDefault => Rate.IsDefault;
}
