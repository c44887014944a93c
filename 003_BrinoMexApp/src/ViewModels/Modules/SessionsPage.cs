/*
 * Picker options pairing a period or a status with its label; ToString returns the label, and a
 * null Status stands for no status filter.
 */
using BrinoMex.Core.Sessions;

namespace BrinoMex.App.ViewModels.Modules;

/// <summary>Filter option for the hearings period picker.</summary>
public sealed record PeriodOption(SessionPeriod Period, string Name)
{
    public override string ToString() => Name;
}

/// <summary>Filter option for the hearings status picker. Status is null for "All".</summary>
public sealed record StatusFilterOption(SessionStatus? Status, string Name)
{
    public override string ToString() => Name;
}
