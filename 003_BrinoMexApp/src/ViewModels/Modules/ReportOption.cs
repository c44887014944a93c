/*
 * Describes one selectable report: its kind, name, description and flags for the filters it
 * accepts, with the client flag split into accepted and required.
 */
using BrinoMex.Core.Reports;

namespace BrinoMex.App.ViewModels.Modules;

public sealed record ReportOption(ReportKind Kind, string Name, string Description,
                                  bool Period = false, bool Client = false, bool ClientRequired = false,
                                  bool Lawyer = false, bool Court = false, bool CaseFilters = false, bool Category = false, bool AsOf = false)
{
    /// <summary>
    /// Returning Name lets lists and combo boxes show the report name.
    /// </summary>
    public override string ToString() => Name;
}
