/*
 * Backs the "case" audit reference, turning a case id into the case's number, or null when no case
 * has that id.
 */
using System;
using System.Threading.Tasks;
using BrinoMex.Core.Abstractions;
using BrinoMex.Core.Audit;

namespace BrinoMex.Core.Cases;

public sealed class CaseReferenceResolver : IAuditReferenceResolver
{
    private readonly IRepository<Case> _cases;
    public CaseReferenceResolver(IRepository<Case> cases) { _cases = cases; }
    public string Name => "case";
    public async Task<string?> ResolveAsync(Guid id) => (await _cases.GetByIdAsync(id))?.Number;
}
