/*
 * Backs the "staff" audit reference used by Case.ResponsibleLawyerId, turning a staff id into the
 * member's NameAr, or null when no member has that id.
 */
using System;
using System.Threading.Tasks;
using BrinoMex.Core.Abstractions;
using BrinoMex.Core.Audit;
using BrinoMex.Core.Staff;

namespace BrinoMex.Core.Cases;

public sealed class StaffReferenceResolver : IAuditReferenceResolver
{
    private readonly IRepository<StaffMember> _staff;
    public StaffReferenceResolver(IRepository<StaffMember> staff) { _staff = staff; }
    public string Name => "staff";
    public async Task<string?> ResolveAsync(Guid id) => (await _staff.GetByIdAsync(id))?.NameAr;
}
