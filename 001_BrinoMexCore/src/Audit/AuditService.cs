/*
 * Writes audit entries for the current session user and reads them back through the repository.
 * LogAsync catches every failure and sends it to the application logger, so callers can await it
 * without their own try block. Queries filter by time in the repository, then narrow by user and
 * text in memory, and return the newest entries first.
 */
using System.Linq.Expressions;
using BrinoMex.Core.Abstractions;
using BrinoMex.Core.Security;

namespace BrinoMex.Core.Audit;

public sealed class AuditService : IAuditService
{
    private readonly IRepository<AuditEntry> _repository;
    private readonly IUserSession _session;
    private readonly IAppLogger _logger;

    public AuditService(IRepository<AuditEntry> repository, IUserSession session, IAppLogger logger)
    {
        _repository = repository;
        _session = session;
        _logger = logger;
    }

    /// <summary>
    /// يسجّل حدثاً. usernameOverride لتسجيل اسم مستخدم غير اسم الجلسة الحالية. لا يرمي أبداً:
    /// تعطّل كتابة السجل لا يعطّل العمل، لكنه يُكتب في سجل التطبيق.
    /// </summary>
    public async Task LogAsync(string action, string area, string details, string? entityId = null, string? usernameOverride = null)
    {
        try
        {
            var current = _session.Current?.User;
            await _repository.AddAsync(new AuditEntry
            {
                UserId = current?.Id,
                Username = usernameOverride ?? current?.Username ?? "",
                Action = action,
                Area = area,
                EntityId = entityId,
                Details = details,
                CreatedBy = current?.Id,
            });
        }
        catch (Exception ex)
        {
            _logger.Error("Audit write failed: " + action + " " + area, ex);
        }
    }

    public async Task<IReadOnlyList<AuditEntry>> QueryAsync(DateTime? from, DateTime? to, string? search, Guid? userId)
    {
        var fromValue = from is null ? DateTime.MinValue : from.Value.Date;
        // The upper bound is the start of the day after 'to' and is exclusive: to = 5 March 14:30
        // gives 6 March 00:00, so all of 5 March is included.
        var toValue = to is null ? DateTime.MaxValue : to.Value.Date.AddDays(1);

        IEnumerable<AuditEntry> rows = await _repository.FindAsync(e => e.Timestamp >= fromValue && e.Timestamp < toValue);

        // Only the date range goes to the repository; this user filter and the text filter run on
        // the returned rows.
        if (userId is not null)
            rows = rows.Where(e => e.UserId == userId);

        if (!string.IsNullOrWhiteSpace(search))
        {
            // The trimmed text is matched case-insensitively against Details, Username and Area,
            // but not Action.
            var s = search.Trim();
            rows = rows.Where(e =>
                e.Details.Contains(s, StringComparison.OrdinalIgnoreCase) ||
                e.Username.Contains(s, StringComparison.OrdinalIgnoreCase) ||
                e.Area.Contains(s, StringComparison.OrdinalIgnoreCase));
        }

        return rows.OrderByDescending(e => e.Timestamp).ToList();
    }

    public async Task<IReadOnlyList<AuditEntry>> ForEntityAsync(string entityId)
    {
        var rows = await _repository.FindAsync(e => e.EntityId == entityId);
        return rows.OrderByDescending(e => e.Timestamp).ToList();
    }

    public Task<int> CountTodayAsync()
    {
        var today = DateTime.Today;
        // Counts entries since local midnight, using the same local clock as Timestamp.
        return _repository.CountAsync(e => e.Timestamp >= today);
    }
}
