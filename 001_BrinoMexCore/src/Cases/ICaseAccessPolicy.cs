/*
 * Decides which cases the current user may see, as a filter or case by case.
 * Offers visibility both as a reusable predicate for filtering lists and as a single-case test,
 * plus the current user's staff id.
 */
using System;
using System.Threading.Tasks;

namespace BrinoMex.Core.Cases;

/// <summary>من يرى أي قضايا: حقه بصلاحية، وإلا قضاياه هو.</summary>
public interface ICaseAccessPolicy
{
    bool CanViewAll { get; }
    Task<Guid?> CurrentStaffIdAsync();
    Task<Func<Case, bool>> GetFilterAsync();
    Task<bool> CanAccessAsync(Case c);
}
