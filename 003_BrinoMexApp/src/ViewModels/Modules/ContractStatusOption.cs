/*
 * A status filter choice whose Status is null for the all-statuses entry.
 */
using BrinoMex.Core.Finance;

namespace BrinoMex.App.ViewModels.Modules;

/// <summary>Status filter entry; <c>Status</c> is null for the "All" row.</summary>
public sealed record ContractStatusOption(ContractStatus? Status, string Name)
{
    public override string ToString() => Name;
}
