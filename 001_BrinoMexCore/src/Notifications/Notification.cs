/*
 * A persisted notification, addressed to one user or, with a null UserId, to all; DedupKey is what
 * the service matches to avoid repeating one.
 */
using BrinoMex.Core.Common;

namespace BrinoMex.Core.Notifications;

[Collection("Notifications")]
public class Notification : EntityBase
{
    /// <summary>null = إشعار عام لكل المستخدمين.</summary>
    public Guid? UserId { get; set; }
    public string Title { get; set; } = "";
    public string Message { get; set; } = "";
    public NotificationSeverity Severity { get; set; }
    public bool IsRead { get; set; }
    public string? DedupKey { get; set; }
    public string? TargetModule { get; set; }
    public Guid? TargetId { get; set; }
}
