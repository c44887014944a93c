/*
 * Client record. Properties marked with AuditField are tracked in the audit trail under their
 * label keys. The civil id and commercial registration are flagged as sensitive, and Number
 * carries no audit attribute.
 */
using BrinoMex.Core.Common;

namespace BrinoMex.Core.Clients;

[Collection("Clients")]
public class Client : BusinessRecord
{
    public string Number { get; set; } = "";
    [AuditField("Field_NameAr")] public string NameAr { get; set; } = "";
    [AuditField("Field_NameEn")] public string NameEn { get; set; } = "";
    [AuditField("Field_ClientType")] public ClientType Type { get; set; }

    /// <summary>National ID (card number) for individuals.</summary>
    [AuditField("Field_CivilId", Sensitive = true)] public string? CivilId { get; set; }
    [AuditField("Field_CommercialRegistration", Sensitive = true)] public string? CommercialRegistration { get; set; }
    [AuditField("Field_Nationality")] public string? Nationality { get; set; }

    [AuditField("Field_Mobile")] public string? Mobile { get; set; }
    [AuditField("Field_Phone")] public string? Phone { get; set; }
    [AuditField("Field_Email")] public string? Email { get; set; }
    [AuditField("Field_Address")] public string? Address { get; set; }

    /// <summary>Representative (wakeel). For companies: the legal representative.</summary>
    [AuditField("Field_Representative")] public string? RepresentativeName { get; set; }
    [AuditField("Field_RepresentativeCapacity")] public string? RepresentativeCapacity { get; set; }

    [AuditField("Field_Notes")] public string? Notes { get; set; }

    /// <summary>
    /// Returns NameEn only when English is wanted and NameEn is not blank. Otherwise it returns
    /// NameAr, so a client with only an Arabic name shows that name in both languages.
    /// </summary>
    public string DisplayName(bool arabic) => !arabic && !string.IsNullOrWhiteSpace(NameEn) ? NameEn : NameAr;
}
