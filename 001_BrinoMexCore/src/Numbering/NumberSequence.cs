/*
 * Stored counters behind document numbers, one row per sequence key and year. Also holds the
 * configurable prefixes and the known keys with their default prefixes.
 */
using BrinoMex.Core.Common;

namespace BrinoMex.Core.Numbering;

/// <summary>Per-(key, year) counter. The business prefix lives in settings.</summary>
[Collection("Sequences")]
public class NumberSequence : EntityBase
{
    public string Key { get; set; } = "";
    public int Year { get; set; }
    /// <summary>
    /// The last number already issued for this key and year. NextAsync creates the row at 1 and
    /// increments it from there.
    /// </summary>
    public int LastValue { get; set; }
}

/// <summary>Stored under the "Numbering" configuration key.</summary>
public sealed class NumberingSettings
{
    /// <summary>Sequence key → prefix, e.g. "clients" → "CL".</summary>
    public Dictionary<string, string> Prefixes { get; set; } = new();
}

public static class SequenceKeys
{
    public const string Clients = "clients";
    public const string Cases = "cases";
    public const string Contracts = "contracts";
    public const string Invoices = "invoices";
    public const string Receipts = "receipts";

    /// <summary>
    /// Supplies missing prefixes in NumberingService.LoadAsync and defines which keys
    /// SetPrefixAsync accepts.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> DefaultPrefixes = new Dictionary<string, string>
    {
        [Clients] = "CL",
        [Cases] = "CS",
        [Contracts] = "CT",
        [Invoices] = "INV",
        [Receipts] = "RC",
    };
}
