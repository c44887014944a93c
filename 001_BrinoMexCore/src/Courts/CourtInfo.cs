/*
 * Stores a court's address, phone and notes as a separate record tied by CourtId. AuditField tags
 * each tracked property with a text key.
 */
using BrinoMex.Core.Common;

namespace BrinoMex.Core.Courts;

/// <summary>The single info record of a court, linked by the court's id.</summary>
[Collection("CourtDetails")]
public class CourtInfo : EntityBase
{
    public Guid CourtId { get; set; }

    [AuditField("Field_Address")]
    public string? Address { get; set; }

    [AuditField("Field_Phone")]
    public string? Phone { get; set; }

    [AuditField("Field_Notes")]
    public string? Notes { get; set; }
}
