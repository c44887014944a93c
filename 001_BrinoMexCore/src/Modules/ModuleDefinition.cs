/*
 * Fixed description of one screen: key, both names, icon, default position and two capability
 * flags; DisplayName picks by language without fallback.
 */
namespace BrinoMex.Core.Modules;

/// <summary>وصف ثابت لشاشة في الهيكل.</summary>
public sealed record ModuleDefinition(
    string Key,
    string NameAr,
    string NameEn,
    string Icon,
    int DefaultOrder,
    bool SupportsCustomFields = false,
    bool HasEditPermissions = true)
{
    public string DisplayName(bool arabic) => arabic ? NameAr : NameEn;
}
