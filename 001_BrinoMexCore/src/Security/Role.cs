/*
 * Stored role with names in two languages, an administrator flag and a list of permission keys.
 * Authorization grants everything when the flag is set and otherwise checks the list.
 */
using BrinoMex.Core.Common;

namespace BrinoMex.Core.Security;

/// <summary>A named set of permissions. The administrator role can be neither edited nor deleted.</summary>
[Collection("Roles")]
public class Role : EntityBase
{
    /// <summary>Arabic name — the default UI language.</summary>
    public string NameAr { get; set; } = "";

    /// <summary>
    /// Optional; when blank, DisplayName falls back to NameAr.
    /// </summary>
    public string NameEn { get; set; } = "";

    /// <summary>Administrators have every permission and can manage users and settings.</summary>
    public bool IsAdministrator { get; set; }

    /// <summary>Keys like <c>cases.create</c>; see <see cref="Permissions"/>.</summary>
    public List<string> Permissions { get; set; } = [];

    /// <summary>Name in the selected UI language, falling back to Arabic.</summary>
    public string DisplayName(bool arabic) => !arabic && !string.IsNullOrWhiteSpace(NameEn) ? NameEn : NameAr;
}
