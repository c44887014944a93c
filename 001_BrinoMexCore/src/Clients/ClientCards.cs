/*
 * Two dashboard cards for the clients module. Both load whole collections through the repositories
 * and filter them in memory. Archived clients are left out, and the POA card also drops powers of
 * attorney whose client is archived. Neither card sets a required permission.
 */
using BrinoMex.Core.Abstractions;
using BrinoMex.Core.Dashboard;

namespace BrinoMex.Core.Clients;

public sealed class ActiveClientsCard(IRepository<Client> clients, ITextProvider text) : IDashboardCardProvider
{
    public string Key => "clients.active";
    public string TitleAr => "العملاء";
    public string TitleEn => "Clients";
    public string Icon => "\uE716"; // People
    public string ModuleKey => "clients";
    public string? RequiredPermission => null;

    public async Task<DashboardCardValue> ComputeAsync(CancellationToken ct = default)
    {
        var all = (await clients.GetAllAsync(ct)).Where(c => !c.IsArchived).ToList();
        // Counts non-archived clients created on or after the first day of the current month,
        // comparing local times.
        var thisMonth = all.Count(c => c.CreatedAt >= new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1));
        return new DashboardCardValue(all.Count.ToString(), text.Format("Card_NewThisMonth", thisMonth));
    }
}

public sealed class ExpiringPoasCard(
    IRepository<PowerOfAttorney> poas, IRepository<Client> clients,
    ITextProvider text) : IDashboardCardProvider
{
    public string Key => "clients.poa_expiring";
    public string TitleAr => "وكالات تنتهي قريباً";
    public string TitleEn => "POAs Expiring Soon";
    public string Icon => "\uE823";
    public string ModuleKey => "clients";
    public string? RequiredPermission => null;

    public async Task<DashboardCardValue> ComputeAsync(CancellationToken ct = default)
    {
        var all = await clients.GetAllAsync(ct);
        // Ids of non-archived clients, used to drop powers of attorney that belong to archived
        // clients.
        var activeClients = all.Where(c => !c.IsArchived).Select(c => c.Id).ToHashSet();
        var relevant = (await poas.GetAllAsync(ct))
            .Where(p => !p.IsArchived && activeClients.Contains(p.ClientId))
            .ToList();

        // The two counts never overlap. ExpiresWithin covers today through today plus 30 days,
        // while IsExpired covers only dates before today. Powers of attorney with no expiry date
        // fall in neither count.
        var expiring = relevant.Count(p => p.ExpiresWithin(30));
        var expired = relevant.Count(p => p.IsExpired);
        // The main value is the expiring count. The detail text gets the 30-day window and the
        // expired count.
        return new DashboardCardValue(expiring.ToString(), text.Format("Card_PoaDetail", 30, expired));
    }
}
