/*
 * Defines the persisted staff record, whose fields carry audit attributes, and the small option
 * record that StaffService builds from it for assignment dropdowns.
 */
using BrinoMex.Core.Common;

namespace BrinoMex.Core.Staff;

/// <summary>
/// Lawyer / employee. Staff and users are deliberately different concepts, but a
/// staff member may be LINKED to a system user so personal work sees only what
/// that person owns. The link is optional — support staff need no login.
/// </summary>
[Collection("Staff")]
public class StaffMember : BusinessRecord
{
    [AuditField("Field_JobTitle", LookupList = "JobTitles")]
    public Guid? JobTitleId { get; set; }

    /// <summary>
    /// Marked sensitive: StaffService passes it through the sensitive-data policy before returning
    /// a record.
    /// </summary>
    [AuditField("Field_CivilId", Sensitive = true)]
    public string? CivilId { get; set; }

    [AuditField("Field_BarNumber")]
    public string? BarRegistrationNo { get; set; }

    [AuditField("Field_HireDate")]
    public DateTime? HireDate { get; set; }

    [AuditField("Field_Mobile")]
    public string? Mobile { get; set; }

    [AuditField("Field_Email")]
    public string? Email { get; set; }

    /// <summary>Optional login link. Null = staff without a system account
    /// (e.g. a secretary who only appears in reports).</summary>
    public Guid? UserId { get; set; }

    [AuditField("Field_Notes")]
    public string? Notes { get; set; }

    /// <summary>
    /// Falls back to NameAr whenever Arabic is requested or NameEn is blank or whitespace. For
    /// example, arabic false with an empty NameEn returns NameAr.
    /// </summary>
    public string DisplayName(bool arabic)
        => !arabic && !string.IsNullOrWhiteSpace(NameEn) ? NameEn! : NameAr;

    [AuditField("Field_NameAr")]
    public string NameAr { get; set; } = "";

    [AuditField("Field_NameEn")]
    public string NameEn { get; set; } = "";

    /// <summary>
    /// New members start active. GetOptionsAsync and the dashboard card count only members that are
    /// active and not archived.
    /// </summary>
    [AuditField("Field_Active")]
    public bool IsActive { get; set; } = true;
}

/// <summary>Active staff member as a dropdown choice.</summary>
public sealed record StaffOption(Guid Id, string Name, bool IsAvailable)
{
    public override string ToString() => Name;
}
