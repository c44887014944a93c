/*
 * Stores notifications through the repository and reads them back for whoever is signed in,
 * treating a null UserId as addressed to everyone. Add methods raise Changed after each insert;
 * the read methods quietly return empty or zero when no session exists. Generators receive this
 * service and add through it, so their output goes through the same de-duplication and change
 * events.
 */
using System.Linq.Expressions;
using BrinoMex.Core.Abstractions;
using BrinoMex.Core.Security;

namespace BrinoMex.Core.Notifications;

public sealed class NotificationService : INotificationService
{
    private readonly IRepository<Notification> _repository;
    private readonly IUserSession _session;
    private readonly IEnumerable<INotificationGenerator> _generators;
    private readonly IAppLogger _logger;

    public NotificationService(IRepository<Notification> repository, IUserSession session,
        IEnumerable<INotificationGenerator> generators, IAppLogger logger)
    { _repository = repository; _session = session; _generators = generators; _logger = logger; }

    public event EventHandler? Changed;

    public async Task AddAsync(Guid? userId, string title, string message,
        NotificationSeverity severity = NotificationSeverity.Info,
        string? targetModule = null, Guid? targetId = null)
    {
        await _repository.AddAsync(new Notification
        { UserId = userId, Title = title, Message = message, Severity = severity,
          TargetModule = targetModule, TargetId = targetId });
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public async Task<bool> AddOnceAsync(Guid userId, string dedupKey, string title, string message,
        NotificationSeverity severity = NotificationSeverity.Info,
        string? targetModule = null, Guid? targetId = null)
    {
        // A stored notification with the same user and key blocks the insert whatever its read
        // state; the caller gets false and Changed is not raised.
        if (await _repository.CountAsync(n => n.UserId == userId && n.DedupKey == dedupKey) > 0) return false;
        await _repository.AddAsync(new Notification
        { UserId = userId, Title = title, Message = message, Severity = severity,
          DedupKey = dedupKey, TargetModule = targetModule, TargetId = targetId });
        Changed?.Invoke(this, EventArgs.Empty);
        return true;
    }

    public async Task<IReadOnlyList<Notification>> GetForCurrentUserAsync(int max = 50)
    {
        var userId = _session.Current?.User.Id;
        if (userId is null) return [];
        var items = await _repository.FindAsync(n => n.UserId == null || n.UserId == userId);
        // Sorting and the max cap are applied in memory after loading every match, newest
        // CreatedAt first; max defaults to 50.
        return items.OrderByDescending(n => n.CreatedAt).Take(max).ToList();
    }

    public async Task<int> UnreadCountAsync()
    {
        var userId = _session.Current?.User.Id;
        if (userId is null) return 0;
        // Counts unread ones addressed either to this user or to everyone.
        return await _repository.CountAsync(n => (n.UserId == null || n.UserId == userId) && !n.IsRead);
    }

    public async Task MarkAllReadAsync()
    {
        var userId = _session.Current?.User.Id;
        if (userId is null) return;
        // Notifications addressed to this user or to everyone are updated, each with its own UpdateAsync
        // call, and Changed is raised once at the end.
        var unread = await _repository.FindAsync(n => (n.UserId == null || n.UserId == userId) && !n.IsRead);
        foreach (var notification in unread)
        {
            notification.IsRead = true;
            await _repository.UpdateAsync(notification);
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public async Task RunGeneratorsAsync()
    {
        var user = _session.Current;
        if (user is null) return;
        foreach (var generator in _generators)
        {
            // A failing generator is logged and skipped so the remaining ones still run.
            try { await generator.GenerateAsync(user, this); }
            catch (Exception ex) { _logger.Error($"Notification generator {generator.GetType().Name} failed", ex); }
        }
    }
}
