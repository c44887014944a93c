/*
 * Holds the register grouped by degree, then court, then circuits. Each court node carries its
 * lookup item, type, degree and info record, and the degree may be null at both levels.
 */
using BrinoMex.Core.Configuration;

namespace BrinoMex.Core.Courts;

/// <summary>One court with its circuits inside the degree → court grouping.</summary>
public sealed class CourtNode
{
    public required LookupItem Court { get; init; }
    public LookupItem? CourtType { get; init; }
    public LookupItem? Degree { get; init; }
    /// <summary>
    /// Defaults to an empty record, so a court without saved details still has an Info object.
    /// </summary>
    public CourtInfo Info { get; init; } = new();
    public List<LookupItem> Circuits { get; init; } = [];
}

/// <summary>One degree group of the grouped register list.</summary>
public sealed class DegreeNode
{
    public LookupItem? Degree { get; init; }
    public List<CourtNode> Courts { get; init; } = [];
}
