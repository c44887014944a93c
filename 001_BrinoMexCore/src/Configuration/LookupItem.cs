/*
 * Holds one editable list row as a mutable class, identified by a Guid and linked to its parent
 * rows by their Guids rather than by code.
 */
namespace BrinoMex.Core.Configuration;

/// <summary>
/// A row of a user-editable list, as the management screen and the importer see it: the id,
/// the code, both labels, the optional dependencies, whether the value is final, its colour
/// and its timestamps.
/// </summary>
public class LookupItem
{
    /// <summary>
    /// Each new instance draws a fresh Guid unless the setter replaces it.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>Stable per (list, value) and unique within the list.</summary>
    public string? Code { get; set; }

    /// <summary>
    /// Both labels start empty rather than null, so DisplayName gives an empty string, not null,
    /// for a row whose labels were never set.
    /// </summary>
    public string NameAr { get; set; } = "";
    public string NameEn { get; set; } = "";

    public int SortOrder { get; set; }
    public bool IsActive { get; set; } = true;

    /// <summary>Null on a parent list and on every unconstrained list.</summary>
    public Guid? ParentId { get; set; }

    /// <summary>The second dependency — a Court's litigation degree, beside its court type
    /// in <see cref="ParentId"/>. Only used on <c>Courts</c>.</summary>
    public Guid? SecondaryParentId { get; set; }

    /// <summary>A terminal value, such as a <c>closed</c> or <c>archived</c> status.</summary>
    public bool IsFinal { get; set; }

    /// <summary>Only on lists that support a colour — see
    /// <see cref="LookupListDefinition.SupportsColor"/>. Null means the UI default.</summary>
    public string? Color { get; set; }

    /// <summary>
    /// Stamped in local time, not UTC, when the object is constructed.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.Now;

    public DateTime? UpdatedAt { get; set; }

    /// <summary>The English label when the UI is not Arabic and one is set; the Arabic label otherwise.</summary>
    public string DisplayName(bool arabic)
        => arabic || string.IsNullOrWhiteSpace(NameEn) ? NameAr : NameEn;

    /// <summary>
    /// A shallow copy, which keeps the same Id. Every member is a value type or a string, so later
    /// assignments to the copy leave the original unchanged.
    /// </summary>
    public LookupItem Clone() => (LookupItem)MemberwiseClone();
}
