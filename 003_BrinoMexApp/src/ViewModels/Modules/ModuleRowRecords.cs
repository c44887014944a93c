/*
 * Immutable grid rows: StageRow wraps a CaseStage and exposes its fields as display strings, while
 * PartyRow and HistoryRow hold text that is already formatted.
 */
using BrinoMex.Core.Cases;

namespace BrinoMex.App.ViewModels.Modules;

public sealed record StageRow(CaseStage Stage, string DegreeName, string CourtText, bool IsCurrent)
{
    public string AutomatedNumber => Stage.AutomatedNumber;
    public string YearText => Stage.Year?.ToString() ?? "";
    /// <summary>
    /// A null year or date becomes empty text, and dates show as two-digit day, then month, then
    /// the year.
    /// </summary>
    public string FilingDate => Stage.FilingDate?.ToString("dd/MM/yyyy") ?? "";
    public string Judgment => Stage.Judgment;
    public string JudgmentDate => Stage.JudgmentDate?.ToString("dd/MM/yyyy") ?? "";
    public string JudgmentText => Stage.JudgmentText;
}

public sealed record PartyRow(string Name, string RoleName, string Lawyer, string Notes);
public sealed record HistoryRow(string Date, string User, string Text);
