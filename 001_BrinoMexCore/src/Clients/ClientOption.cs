/*
 * A client picker entry that displays as "Name (Number)", and a holder for duplicate-check errors
 * and warnings.
 */
namespace BrinoMex.Core.Clients;

/// <summary>Compact client reference used by other modules' pickers.</summary>
public sealed record ClientOption(Guid Id, string Number, string Name)
{
    public override string ToString() => $"{Name} ({Number})";
}

public sealed class DuplicateCheck
{
    public List<string> Errors { get; } = [];
    public List<string> Warnings { get; } = [];
}
