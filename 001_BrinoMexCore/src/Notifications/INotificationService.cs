/*
 * Reminder contracts: an INotificationGenerator reads current data for a given user and writes
 * reminders through the INotificationService it receives. That service stores reminders, lists and
 * counts them for the current user, marks them read, and raises Changed.
 */
using BrinoMex.Core.Common;
using BrinoMex.Core.Security;

namespace BrinoMex.Core.Notifications;

/// <summary>Generuje připomínky z aktuálních dat.</summary>
public interface INotificationGenerator
{
    Task GenerateAsync(CurrentUserInfo user, INotificationService notifications);
}

public interface INotificationService
{
    /// <summary>
    /// AddAsync accepts a null userId, whereas AddOnceAsync below requires a user id as well as a
    /// dedup key.
    /// </summary>
    Task AddAsync(Guid? userId, string title, string message,
        NotificationSeverity severity = NotificationSeverity.Info,
        string? targetModule = null, Guid? targetId = null);

    /// <summary>Idempotentně — pokud už připomínka s tímto dedup_key existuje,
    /// neudělá nic.</summary>
    Task<bool> AddOnceAsync(Guid userId, string dedupKey, string title, string message,
        NotificationSeverity severity = NotificationSeverity.Info,
        string? targetModule = null, Guid? targetId = null);

    Task<IReadOnlyList<Notification>> GetForCurrentUserAsync(int max = 50);
    Task<int> UnreadCountAsync();
    Task MarkAllReadAsync();

    /// <summary>Spustí všechny registrované generátory.</summary>
    Task RunGeneratorsAsync();

    event EventHandler? Changed;
}

public enum NotificationSeverity { Info, Success, Warning, Error }
