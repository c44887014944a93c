/*
 * Decides which cases the current user may see, as a filter or case by case.
 */
namespace BrinoMex.Core.Cases;

public interface ICaseAccessPolicy
{
    bool CanViewAll { get; }
    Task<Guid?> CurrentStaffIdAsync();
    Task<Func<Case, bool>> GetFilterAsync();
    Task<bool> CanAccessAsync(Case c);
}
