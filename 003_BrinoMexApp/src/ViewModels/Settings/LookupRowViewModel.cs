/*
 * Holds one lookup value as a read-only table row. Names, flags and colour are copied from the
 * LookupItem, the parent names and position come from the caller, and the item itself is kept in
 * Item.
 */
using BrinoMex.Core.Configuration;

namespace BrinoMex.App.ViewModels.Settings;

/// <summary>One lookup value as a row in the table. Position is read-only and renumbers on save.</summary>
public sealed class LookupRowViewModel
{
    public LookupRowViewModel(LookupItem item, int position, string? parentName, string? secondaryName)
    {
        Id = item.Id;
        // The position is supplied by the caller rather than read from the item, so the number
        // shown depends on the order in which the rows were built.
        Position = position;
        NameAr = item.NameAr;
        NameEn = item.NameEn;
        ParentName = parentName;
        SecondaryParentName = secondaryName;
        IsFinal = item.IsFinal;
        Color = item.Color;
        IsActive = item.IsActive;
        // The row keeps the LookupItem it was built from, so an edit can start from the exact item
        // behind the row.
        Item = item;
    }

    public Guid Id { get; }

    public int Position { get; }

    public string NameAr { get; }

    public string NameEn { get; }

    /// <summary>The shared parent — "" means this column type is not pinned to a level.</summary>
    public string? ParentName { get; }

    /// <summary>The secondary parent, where the column type has one and the chain reaches it.</summary>
    public string? SecondaryParentName { get; }

    public bool IsFinal { get; }

    public string? Color { get; }

    public bool IsActive { get; }

    /// <summary>The value itself — a copy to edit, the original in the repository.</summary>
    public LookupItem Item { get; }
}
