/*
 * Adds a warning notification for the given user for each power of attorney that the client
 * service reports as expiring within 30 days. This happens only when the clients module is
 * available and the current user may view clients.
 */
using BrinoMex.Core.Abstractions;
using BrinoMex.Core.Modules;
using BrinoMex.Core.Notifications;
using BrinoMex.Core.Security;

namespace BrinoMex.Core.Clients;

/// <summary>
/// Creates one-time warning notifications for POAs about to expire.
/// </summary>
public sealed class PoaExpiryNotifications(
    IClientService clientService, IAuthorizationService authz,
    IModuleService modules, ITextProvider text) : INotificationGenerator
{
    public async Task GenerateAsync(CurrentUserInfo user, INotificationService notifications)
    {
        if (!modules.IsAvailable("clients") || !authz.Can("clients", "view"))
        {
            return;
        }

        foreach (var (poa, client) in await clientService.GetExpiringPowersOfAttorneyAsync(30))
        {
            // The key combines the power of attorney's id with its expiry date, so changing the
            // expiry date produces a different key.
            await notifications.AddOnceAsync(user.User.Id, $"poa-expiry:{poa.Id}:{poa.ExpiryDate:yyyyMMdd}",
                text.Get("Notif_PoaExpiringTitle"),
                text.Format("Notif_PoaExpiringBody", client.NameAr, client.Number, poa.ExpiryDate!.Value.ToString("dd/MM/yyyy")),
                NotificationSeverity.Warning, "clients", client.Id);
        }
    }
}
