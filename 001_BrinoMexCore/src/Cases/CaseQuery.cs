/*
 * Holds the optional criteria for searching cases: free text, several lookup and party ids, an
 * open flag and whether archived cases are included.
 */
using System;

namespace BrinoMex.Core.Cases;

/// <summary>محددات بحث القضايا.</summary>
public sealed class CaseQuery
{
    public string? Search { get; set; }
    public Guid? StatusId { get; set; }
    public Guid? TypeId { get; set; }
    public Guid? CourtId { get; set; }
    public Guid? LawyerId { get; set; }
    public Guid? ClientId { get; set; }
    public bool? Open { get; set; }
    public bool IncludeArchived { get; set; }
}
