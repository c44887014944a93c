/*
 * Answers job-title usage counts for the lookup module by counting the staff records that
 * reference the item.
 */
using BrinoMex.Core.Abstractions;
using BrinoMex.Core.Configuration;

namespace BrinoMex.Core.Staff;

/// <summary>
/// Staff is the consumer of the job-titles list
/// (<see cref="StaffMember.JobTitleId"/>), so counting usages here lets the
/// lookup list tell whether a job title is still referenced. Any other list
/// reports 0.
/// </summary>
public sealed class StaffLookupUsage(IRepository<StaffMember> repository) : ILookupUsageProvider
{
    public Task<int> CountUsagesAsync(string listKey, Guid itemId)
    {
        // Other list keys report zero without a repository call. The key comparison is exact and
        // case-sensitive.
        if (listKey != "JobTitles") return Task.FromResult(0);
        // Archived members are counted as well, since the predicate checks only the job title.
        return repository.CountAsync(s => s.JobTitleId == itemId);
    }
}
