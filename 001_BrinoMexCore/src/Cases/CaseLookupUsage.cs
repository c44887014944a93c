/*
 * Reports how many cases refer to a given lookup item, keyed by the lookup list the item belongs
 * to.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using BrinoMex.Core.Abstractions;
using BrinoMex.Core.Configuration;

namespace BrinoMex.Core.Cases;

public sealed class CaseLookupUsage : ILookupUsageProvider
{
    private readonly IRepository<Case> _cases;
    public CaseLookupUsage(IRepository<Case> cases) { _cases = cases; }

    public async Task<int> CountUsagesAsync(string listKey, Guid itemId)
    {
        // Every case is loaded and counted in memory, even for an unknown key.
        var all = await _cases.GetAllAsync();
        return listKey switch
        {
            "CaseTypes" => all.Count(c => c.TypeId == itemId),
            "CaseStatuses" => all.Count(c => c.StatusId == itemId),
            "PartyRoles" => all.Count(c =>
                c.ClientRoleId == itemId || c.Opponents.Any(o => o.RoleId == itemId)),
            "LitigationDegrees" => all.Count(c => c.Stages.Any(s => s.DegreeId == itemId)),
            "Courts" => all.Count(c => c.Stages.Any(s => s.CourtId == itemId)),
            "Circuits" => all.Count(c => c.Stages.Any(s => s.CircuitId == itemId)),
            _ => 0,
        };
    }
}
