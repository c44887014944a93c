/*
 * Defines the filter shape every report accepts and the table structure (columns, rows, summary
 * pairs, title) that reports return for display and export.
 */
using BrinoMex.Core.Clients;
using BrinoMex.Core.Export;

namespace BrinoMex.Core.Reports;

/// <summary>Filter shared by every report.</summary>
public sealed class ReportQuery
{
    public DateTime? From { get; set; }
    public DateTime? To { get; set; }
    public Guid? ClientId { get; set; }
    public Guid? LawyerId { get; set; }
    public Guid? CourtId { get; set; }
    public Guid? StatusId { get; set; }
    public Guid? TypeId { get; set; }
    public Guid? CategoryId { get; set; }
}

/// <summary>One column of a report table: its header, export kind and relative width.</summary>
public sealed record ReportColumn(string Header, ExportKind Kind = ExportKind.Text, double Width = 1.0);

/// <summary>
/// Lists are created empty and have no setters, so callers fill them in place; Title can only be
/// set at initialization.
/// </summary>
public sealed class ReportTable
{
    public List<ReportColumn> Columns { get; } = new();
    public List<object[]> Rows { get; } = new();
    public List<(string Name, string Value)> Summary { get; } = new();
    public string Title { get; init; } = "";
}
