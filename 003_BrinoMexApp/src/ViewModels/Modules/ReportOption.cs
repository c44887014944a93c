/*
 * Describes one selectable report: its kind, name, description and flags for the filters it
 * accepts, with the client flag split into accepted and required.
 */
using BrinoMex.Core.Reports;

namespace BrinoMex.App.ViewModels.Modules;

public sealed record ReportOption(ReportKind Kind, string Name, string Description,
                                  bool Period, bool Client, bool ClientRequired,
                                  bool Lawyer, bool Court, bool CaseFilters, bool Category, bool AsOf)
{
    /// <summary>
    /// Returning Name lets lists and combo boxes show the report name.
    /// </summary>
    public override string ToString() => Name;
}
