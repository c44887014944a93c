/*
 * Copies the fields of a Notification into read-only display values for the bell flyout,
 * formatting the time and choosing an icon glyph from the severity.
 */
using BrinoMex.Core.Notifications;

namespace BrinoMex.App.ViewModels;

/// <summary>
/// Display wrapper for the bell flyout. Targeting (<see cref="TargetModule"/> /
/// <see cref="TargetId"/>) drives navigation; the icon maps the notification's
/// severity to a glyph.
/// </summary>
public sealed class NotificationItemViewModel
{
    public NotificationItemViewModel(Notification n)
    {
        TargetModule = n.TargetModule;
        TargetId = n.TargetId;
        Title = n.Title;
        Message = n.Message;
        // In a .NET custom format string, "/" and ":" are replaced by the current culture's date
        // and time separators.
        Time = n.CreatedAt.ToString("dd/MM/yyyy HH:mm");
        IsUnread = !n.IsRead;
        // Any severity not listed here, including values added later, falls through to the info
        // glyph.
        Icon = n.Severity switch
        {
            NotificationSeverity.Success => "\uE73E", // check mark
            NotificationSeverity.Warning => "\uE7BA", // warning
            NotificationSeverity.Error => "\uEA39", // error
            _ => "\uE946", // info
        };
    }

    public string? TargetModule { get; }
    public Guid? TargetId { get; }
    /// <summary>
    /// Depends only on TargetModule, so a notification with a TargetId but no module counts as
    /// having no target.
    /// </summary>
    public bool HasTarget => TargetModule is not null;
    public string Title { get; }
    public string Message { get; }
    public string Time { get; }
    public bool IsUnread { get; }
    public string Icon { get; }
}
