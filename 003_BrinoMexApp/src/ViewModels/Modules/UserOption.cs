/*
 * Holds a picker option whose displayed text is its Name.
 */
namespace BrinoMex.App.ViewModels.Modules;

/// <summary>One user in the picker; Id is null for the "None" option.</summary>
public sealed record UserOption(Guid? Id, string Name)
{
    public override string ToString() => Name;
}
