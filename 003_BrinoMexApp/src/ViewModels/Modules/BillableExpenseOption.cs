namespace BrinoMex.App.ViewModels.Modules;

/// <summary>An unbilled recoverable expense offered as a billing candidate.</summary>
public sealed record BillableExpenseOption(Guid Id, string Text, decimal Amount, string Description);
