/*
 * Shared helper for the archive rules and the dashboard card that lists open cases, loading all
 * cases and the status list on every call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BrinoMex.Core.Abstractions;
using BrinoMex.Core.Configuration;

namespace BrinoMex.Core.Cases;

/// <summary>قضايا مفتوحة = الدعاوى التي لم تبلغ حالتها النهائية. تُحسب دائماً
/// من الدعاوى ولا تُخزَّن — اسم «مفتوحة» يبقى ولا يتغيّر منطقه
/// بتغيير عدد الحالات.</summary>
internal static class OpenCases
{
    public static async Task<List<Case>> ListAsync(IRepository<Case> cases, ILookupService lookups,
        Func<Case, bool>? filter = null)
    {
        // Inactive statuses are included so that a case whose final status was later deactivated
        // still counts as closed.
        var statuses = await lookups.GetItemsAsync("CaseStatuses", includeInactive: true);
        var finals = statuses.Where(s => s.IsFinal).Select(s => s.Id).ToHashSet();
        // Archived cases are excluded whatever their status, and the optional filter is applied
        // only after the open test.
        return (await cases.GetAllAsync())
            .Where(c => !c.IsArchived && !finals.Contains(c.StatusId ?? Guid.Empty))
            .Where(c => filter is null || filter(c))
            .ToList();
    }
}
