/*
 * Keeps, for each form object, the set of inputs that currently hold bad data. Fields add or
 * remove themselves, and the save path asks Any. The ConditionalWeakTable lets a form's entry go
 * away once the form is collected.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace BrinoMex.App.Controls;

/// <summary>
/// Which form inputs are holding bad data, such as a typed date that
/// DateField rejected, keyed by the form they belong to, so the save path
/// sees it.
/// </summary>
public static class InvalidInputs
{
    /// <summary>form → inputs held invalid.</summary>
    private static readonly ConditionalWeakTable<object, HashSet<object>> Map = new();

    public static void Set(object? owner, object input, bool invalid)
    {
        // Fields with no DataContext are not tracked.
        if (owner == null) return;
        var set = Map.GetOrCreateValue(owner);
        // The HashSet ignores duplicate adds. Removing an input that was never added does nothing.
        if (invalid) set.Add(input);
        else set.Remove(input);
    }

    public static bool Any(object? owner) =>
        owner != null && Map.TryGetValue(owner, out var set) && set.Count > 0;

    /// <summary>
    /// True if any one of the given forms has an invalid input.
    /// </summary>
    public static bool Any(IEnumerable<object?> owners) => owners.Any(Any);
}
