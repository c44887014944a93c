/*
 * Carries only the editable fields of a lookup row, leaving id, code, sort order, active flag and
 * timestamps out of the caller's hands.
 */
namespace BrinoMex.Core.Configuration;

/// <summary>The fields a caller may set on a lookup-item add or replace.</summary>
/// <remarks>
/// <see cref="ParentId"/> is the item's first dependency; <see cref="SecondaryParentId"/> is
/// the second one, and only means something on a <c>Courts</c> row — its litigation degree,
/// next to the court type in <see cref="ParentId"/>. <c>null</c> (either one) leaves the item
/// with nothing.
/// </remarks>
public sealed class LookupItemInput
{
    /// <summary>
    /// Labels default to empty rather than null.
    /// </summary>
    public string NameAr { get; set; } = "";
    public string NameEn { get; set; } = "";
    public Guid? ParentId { get; set; }
    public Guid? SecondaryParentId { get; set; }
    public bool IsFinal { get; set; }
    public string? Color { get; set; }
}
