/*
 * Counts how many sessions reference a lookup item, so the lookup list can tell whether an item is
 * still in use.
 */
using System.Linq.Expressions;
using BrinoMex.Core.Abstractions;
using BrinoMex.Core.Configuration;

namespace BrinoMex.Core.Sessions;

/// <summary>Reports how many sessions use a lookup item (guards &#8220;Is in use&#8221; deletion).</summary>
public sealed class SessionLookupUsage : ILookupUsageProvider
{
    private readonly IRepository<CourtSession> _sessions;

    public SessionLookupUsage(IRepository<CourtSession> sessions) => _sessions = sessions;

    /// <summary>
    /// The list key picks which session field is matched against the item id. Any other key returns
    /// 0, which reads as not in use.
    /// </summary>
    public async Task<int> CountUsagesAsync(string listKey, Guid itemId) => listKey switch
    {
        "SessionTypes" => await _sessions.CountAsync(s => s.TypeId == itemId),
        "Courts" => await _sessions.CountAsync(s => s.CourtId == itemId),
        "Circuits" => await _sessions.CountAsync(s => s.CircuitId == itemId),
        _ => 0,
    };
}
