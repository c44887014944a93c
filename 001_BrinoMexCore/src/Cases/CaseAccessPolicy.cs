/*
 * Decides case visibility from the session user. Holders of cases.view_all see everything.
 * Otherwise the user is mapped to a staff member and sees only the cases assigned to that member.
 */
using System;
using System.Threading.Tasks;
using BrinoMex.Core.Security;
using BrinoMex.Core.Staff;

namespace BrinoMex.Core.Cases;

public sealed class CaseAccessPolicy : ICaseAccessPolicy
{
    private readonly IAuthorizationService _authz;
    private readonly IUserSession _session;
    private readonly IStaffService _staff;

    public CaseAccessPolicy(IAuthorizationService authz, IUserSession session, IStaffService staff)
    {
        _authz = authz; _session = session; _staff = staff;
    }

    public bool CanViewAll => _authz.Has("cases.view_all");

    public async Task<Guid?> CurrentStaffIdAsync()
    {
        var current = _session.Current;
        if (current is null) return null;
        var member = await _staff.GetByUserAsync(current.User.Id);
        return member?.Id;
    }

    public async Task<Func<Case, bool>> GetFilterAsync()
    {
        if (CanViewAll) return _ => true;
        var staffId = await CurrentStaffIdAsync();
        // No signed-in session, or no staff record linked to the user, yields a filter that
        // rejects every case.
        if (staffId is null) return _ => false;
        var id = staffId.Value;
        return c => c.IsAssignedTo(id);
    }

    /// <summary>
    /// Builds the full filter on every call, so the permission and staff lookup are re-evaluated
    /// for each single-case check.
    /// </summary>
    public async Task<bool> CanAccessAsync(Case c) => (await GetFilterAsync())(c);
}
