/*
 * Reports lookup usage by powers of attorney. Only the PoaTypes list is counted, through the
 * repository's CountAsync, and any other key yields zero.
 */
using System;
using System.Threading.Tasks;
using BrinoMex.Core.Abstractions;
using BrinoMex.Core.Configuration;

namespace BrinoMex.Core.Clients;

public sealed class ClientLookupUsage : ILookupUsageProvider
{
    private readonly IRepository<PowerOfAttorney> _poas;
    public ClientLookupUsage(IRepository<PowerOfAttorney> poas) { _poas = poas; }

    public Task<int> CountUsagesAsync(string listKey, Guid itemId) =>
        listKey == "PoaTypes" ? _poas.CountAsync(p => p.TypeId == itemId) : Task.FromResult(0);
}
