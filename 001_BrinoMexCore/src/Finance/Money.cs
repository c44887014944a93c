/*
 * Holds the rounding, display and parsing rules for money, all at three decimal places and
 * culture-invariant, so output and input do not depend on the machine's locale.
 */
using System.Globalization;

namespace BrinoMex.Core.Finance;

/// <summary>
/// Money in this program: decimals only, rounded to three places.
/// <see cref="Round"/> makes the stored value the same one that
/// <see cref="Format"/> printed.
/// </summary>
public static class Money
{
    /// <summary>
    /// Drives both the rounding and the number of zeros in the Format pattern.
    /// </summary>
    public const int Decimals = 3;

    /// <summary>
    /// Midpoints round away from zero: 2.0005 becomes 2.001 and -2.0005 becomes -2.001.
    /// </summary>
    public static decimal Round(decimal value) =>
        Math.Round(value, Decimals, MidpointRounding.AwayFromZero);

    /// <summary>Invariant format with grouping, for lists and totals.</summary>
    public static string Format(decimal value) =>
        Round(value).ToString($"#,0.{new string('0', Decimals)}", CultureInfo.InvariantCulture);

    /// <summary>Parses user input: decimal point, optional thousand separators,
    /// optional minus. Anything else fails rather than guessing.</summary>
    public static bool TryParse(string? text, out decimal value)
        => decimal.TryParse(text?.Trim(), NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands
            | NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out value);
}
