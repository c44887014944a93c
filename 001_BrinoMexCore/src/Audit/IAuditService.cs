/*
 * Audit log contract: LogAsync records an action code, such as those in AuditActions, with its
 * area and details, and every filter of QueryAsync is nullable.
 */
namespace BrinoMex.Core.Audit;

public interface IAuditService
{
    Task LogAsync(string action, string area, string details,
        string? entityId = null, string? usernameOverride = null);

    Task<IReadOnlyList<AuditEntry>> QueryAsync(
        DateTime? from, DateTime? to, string? search, Guid? userId);

    Task<int> CountTodayAsync();

    /// <summary>All audit entries related to a given business entity, chronologically.</summary>
    Task<IReadOnlyList<AuditEntry>> ForEntityAsync(string entityId);
}
