/*
 * Staff records: search with optional text and archived entries, fetch by id or by linked user
 * account, list options, and create, update, archive or restore entries.
 */
using BrinoMex.Core.Common;

namespace BrinoMex.Core.Staff;

/** Servis pracovníků. */
public interface IStaffService
{
    Task<IReadOnlyList<StaffMember>> SearchAsync(string? search, bool includeArchived);
    Task<StaffMember?> GetAsync(Guid id);

    Task<IReadOnlyList<StaffOption>> GetOptionsAsync(Guid? currentId = null);

    /** Osoba s daným účtem. */
    Task<StaffMember?> GetByUserAsync(Guid userId);

    Task<OperationResult<StaffMember>> CreateAsync(StaffMember staff);
    Task<OperationResult> UpdateAsync(StaffMember staff);
    Task<OperationResult> ArchiveAsync(Guid id, string? reason);
    Task<OperationResult> RestoreAsync(Guid id);
}
