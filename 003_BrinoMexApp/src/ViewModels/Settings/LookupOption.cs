/*
 * Immutable record whose equality compares both Id and Name.
 */
using System;

namespace BrinoMex.App.ViewModels.Settings;

/// <summary>
/// Ein einfaches Auswahlelement für Settings-Dialoge (Id + Anzeigename).
/// </summary>
public sealed record LookupOption(Guid Id, string Name)
{
    /// <summary>
    /// Replaces the record's generated ToString, which would print both Id and Name.
    /// </summary>
    public override string ToString() => Name;
}
