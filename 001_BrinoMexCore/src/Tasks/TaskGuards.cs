/*
 * Refuses to archive a case or a staff member while open tasks still point at it. Each rule hands
 * OpenTasks.CountAsync a predicate on the task's CaseId or AssigneeId. The helper reads the
 * TaskStatuses lookup to learn which status Ids are final, then scans every task. A nonzero count
 * becomes a single localized blocker message that carries the number.
 */
using BrinoMex.Core.Abstractions;
using BrinoMex.Core.Cases;
using BrinoMex.Core.Common;
using BrinoMex.Core.Configuration;
using BrinoMex.Core.Staff;

namespace BrinoMex.Core.Tasks;

/// <summary>Counts a record's non-final, non-archived tasks, using each status's <c>IsFinal</c> flag. A task without
/// a status counts as open.</summary>
internal static class OpenTasks
{
    public static async Task<int> CountAsync(IRepository<OfficeTask> tasks, ILookupService lookups, Func<OfficeTask, bool> match)
    {
        var statuses = await lookups.GetItemsAsync("TaskStatuses", true);
        // Final status Ids go into a set, so each task's status test is a hash lookup.
        var finals = statuses.Where(s => s.IsFinal).Select(s => s.Id).ToHashSet();
        // The match argument is a plain delegate, so every task is loaded and the filtering
        // happens in memory.
        var all = await tasks.GetAllAsync();
        // For example, a case with four tasks, one archived, one with a final status, one with no
        // status and one with an open status, yields 2.
        return all.Count(t => !t.IsArchived && match(t) && !(t.StatusId is { } s && finals.Contains(s)));
    }
}

/// <summary>Archiving a case is refused while it still has open tasks.</summary>
public sealed class CaseOpenTasksRule : IArchiveRule<Case>
{
    private readonly IRepository<OfficeTask> _tasks;
    private readonly ILookupService _lookups;
    private readonly ITextProvider _text;

    public CaseOpenTasksRule(IRepository<OfficeTask> tasks, ILookupService lookups, ITextProvider text)
    { _tasks = tasks; _lookups = lookups; _text = text; }

    public async Task<IReadOnlyList<string>> GetBlockersAsync(Case record)
    {
        var n = await OpenTasks.CountAsync(_tasks, _lookups, t => t.CaseId == record.Id);
        // An empty list means no objection. Otherwise the result is one message formatted with the
        // count.
        return n == 0 ? [] : [ _text.Format("Block_CaseOpenTasks", n) ];
    }
}

/// <summary>Archiving a staff member is refused while they are still assigned open tasks.</summary>
public sealed class StaffOpenTasksRule : IArchiveRule<StaffMember>
{
    private readonly IRepository<OfficeTask> _tasks;
    private readonly ILookupService _lookups;
    private readonly ITextProvider _text;

    public StaffOpenTasksRule(IRepository<OfficeTask> tasks, ILookupService lookups, ITextProvider text)
    { _tasks = tasks; _lookups = lookups; _text = text; }

    public async Task<IReadOnlyList<string>> GetBlockersAsync(StaffMember record)
    {
        var n = await OpenTasks.CountAsync(_tasks, _lookups, t => t.AssigneeId == record.Id);
        return n == 0 ? [] : [ _text.Format("Block_StaffOpenTasks", n) ];
    }
}
