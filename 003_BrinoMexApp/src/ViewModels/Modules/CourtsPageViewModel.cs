/*
 * Display wrappers for courts: titled groups of court items, court items with a localized name,
 * type and active-circuit count, and circuit rows. A court item reports itself through its
 * Selected callback when it becomes selected.
 */
using BrinoMex.App.Services;
using BrinoMex.Core.Configuration;
using BrinoMex.Core.Courts;
using BrinoMex.Core.Security;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BrinoMex.App.ViewModels.Modules;

public sealed class CourtTreeGroup(string title, IReadOnlyList<CourtItemViewModel> courts)
{
    public string Title { get; } = title;
    public IReadOnlyList<CourtItemViewModel> Courts { get; } = courts;
}

public sealed partial class CourtItemViewModel : ObservableObject
{
    public CourtItemViewModel(CourtNode node, bool arabic, string disabledSuffix)
    {
        Node = node;
        // Inactive courts get the given suffix in parentheses after their name.
        Name = node.Court.DisplayName(arabic) + (node.Court.IsActive ? "" : " (" + disabledSuffix + ")");
        TypeName = node.CourtType?.DisplayName(arabic) ?? "";
        // Only active circuits are counted.
        CircuitCount = node.Circuits.Count(c => c.IsActive);
    }

    public CourtNode Node { get; }
    public Guid Id => Node.Court.Id;
    public string Name { get; }
    public string TypeName { get; }
    public bool IsActive => Node.Court.IsActive;
    public int CircuitCount { get; }
    public Action<CourtItemViewModel>? Selected { get; set; }

    [ObservableProperty]
    private bool _isSelected;

    partial void OnIsSelectedChanged(bool value)
    {
        // The callback fires only on selection, not on deselection, and does nothing while
        // Selected is unset.
        if (value) Selected?.Invoke(this);
    }

    public override string ToString() => Name;
}

public sealed record CircuitRow(LookupItem Item, string Name)
{
    public bool IsActive => Item.IsActive;
}
