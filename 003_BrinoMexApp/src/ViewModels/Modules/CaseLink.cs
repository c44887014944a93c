namespace BrinoMex.App.ViewModels.Modules;

/// <summary>A linked case: number, subject and status.</summary>
public sealed record CaseLink(Guid Id, string Number, string Subject, string StatusName, string StatusColor, bool IsArchived);
