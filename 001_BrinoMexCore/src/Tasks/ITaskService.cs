/*
 * Office task contracts for search by TaskQuery, lookup, create, update, complete, archive with an
 * optional reason, and restore. TaskView names the All, Mine and Overdue views.
 */
using BrinoMex.Core.Common;

namespace BrinoMex.Core.Tasks;

public interface ITaskService
{
    Task<IReadOnlyList<TaskEntry>> SearchAsync(TaskQuery query);
    Task<TaskEntry?> GetAsync(Guid id);
    Task<OperationResult<OfficeTask>> CreateAsync(OfficeTask task);
    Task<OperationResult> UpdateAsync(OfficeTask task);
    Task<OperationResult> CompleteAsync(Guid id);
    Task<OperationResult> ArchiveAsync(Guid id, string? reason);
    Task<OperationResult> RestoreAsync(Guid id);
}

public enum TaskView
{
    All,
    Mine,
    Overdue,
}
