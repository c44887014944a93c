/*
 * One staff member the case form offers for the case team, ticked when on the team.
 */
namespace BrinoMex.App.ViewModels.Modules;

/// <summary>A selectable team member of the case form.</summary>
public sealed class TeamMemberOption(Guid id, string name)
{
    public Guid Id { get; } = id;
    public string Name { get; } = name;
    public bool IsSelected { get; set; }

    public override string ToString() => Name;
}
