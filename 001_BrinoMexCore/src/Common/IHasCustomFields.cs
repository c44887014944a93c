/*
 * AuditChangeDescriber compares this dictionary as a whole and reports one generic change.
 */
namespace BrinoMex.Core.Common;

/// <summary>
/// Records that can carry user-defined custom fields. Values live
/// in a dictionary keyed by the stable field key (never the renameable
/// label).
/// </summary>
public interface IHasCustomFields
{
    Dictionary<string, string> CustomFields { get; set; }
}
