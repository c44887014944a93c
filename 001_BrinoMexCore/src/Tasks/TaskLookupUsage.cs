/*
 * Answers lookup deletion checks for the three task lookup lists by counting tasks whose matching
 * Id field equals the item.
 */
using BrinoMex.Core.Abstractions;
using BrinoMex.Core.Configuration;

namespace BrinoMex.Core.Tasks;

/// <summary>Reports tasks that still reference Task Type / Priority / Status rows — so the deletion guard can keep
/// those items in use.</summary>
public sealed class TaskLookupUsage : ILookupUsageProvider
{
    private readonly IRepository<OfficeTask> _tasks;

    public TaskLookupUsage(IRepository<OfficeTask> tasks) => _tasks = tasks;

    /// <summary>
    /// Counts every task that holds the Id, archived and final ones included, since only the field
    /// is tested. Unknown list keys return 0.
    /// </summary>
    public async Task<int> CountUsagesAsync(string listKey, Guid itemId) => listKey switch
    {
        "TaskTypes"      => await _tasks.CountAsync(t => t.TypeId == itemId),
        "TaskPriorities" => await _tasks.CountAsync(t => t.PriorityId == itemId),
        "TaskStatuses"   => await _tasks.CountAsync(t => t.StatusId == itemId),
        _ => 0,
    };
}
