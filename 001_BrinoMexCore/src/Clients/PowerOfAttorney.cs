/*
 * A client's power of attorney, linked to the client by ClientId. It has audited fields and the
 * date checks that the dashboard card uses.
 */
using BrinoMex.Core.Common;
using BrinoMex.Core.Files;

namespace BrinoMex.Core.Clients;

[Collection("PowersOfAttorney")]
public class PowerOfAttorney : BusinessRecord
{
    public Guid ClientId { get; set; }

    /// <summary>LookupItem id of the type (PoaTypes list).</summary>
    [AuditField("Field_PoaType", LookupList = "PoaTypes")] public Guid? TypeId { get; set; }

    [AuditField("Field_PoaNumber", Sensitive = true)] public string Number { get; set; } = "";
    [AuditField("Field_IssueDate")] public DateTime IssueDate { get; set; } = DateTime.Today;
    [AuditField("Field_ExpiryDate")] public DateTime? ExpiryDate { get; set; }
    [AuditField("Field_IssuingAuthority")] public string? IssuingAuthority { get; set; }

    /// <summary>The scanned/uploaded POA document.</summary>
    public StoredFile? Attachment { get; set; }
    [AuditField("Field_Notes")] public string? Notes { get; set; }

    /// <summary>
    /// Expired only when the expiry date is strictly before today. A power of attorney expiring
    /// today is not yet expired, and one with no expiry date never is.
    /// </summary>
    public bool IsExpired => ExpiryDate is { } d && d.Date < DateTime.Today;
    /// <summary>
    /// Compares dates only and is inclusive at both ends. With days set to 30 it covers today
    /// through today plus 30 days.
    /// </summary>
    public bool ExpiresWithin(int days) => ExpiryDate is { } d && d.Date >= DateTime.Today
                                                                       && d.Date <= DateTime.Today.AddDays(days);
}
