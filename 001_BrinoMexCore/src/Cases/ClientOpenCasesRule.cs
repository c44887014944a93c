/*
 * Two archive rules that block archiving a client, or stopping a staff member, while open cases
 * still point at them. Each asks OpenCases for the non-archived, non-final cases matching the
 * record. If any exist, it returns one localized message with the count and up to five case
 * numbers. An empty list means nothing blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BrinoMex.Core.Abstractions;
using BrinoMex.Core.Clients;
using BrinoMex.Core.Common;
using BrinoMex.Core.Configuration;
using BrinoMex.Core.Staff;

namespace BrinoMex.Core.Cases;

/// <summary>قضايا مفتوحة الموكل — تمنع أرشفته.</summary>
public sealed class ClientOpenCasesRule : IArchiveRule<Client>
{
    private readonly IRepository<Case> _cases;
    private readonly ILookupService _lookups;
    private readonly ITextProvider _text;

    public ClientOpenCasesRule(IRepository<Case> cases, ILookupService lookups, ITextProvider text)
    { _cases = cases; _lookups = lookups; _text = text; }

    public async Task<IReadOnlyList<string>> GetBlockersAsync(Client record)
    {
        var open = await OpenCases.ListAsync(_cases, _lookups, c => c.ClientId == record.Id);
        // Example: seven open cases give the count 7 and the first five numbers, in repository
        // order, joined with an Arabic comma.
        return open.Count == 0 ? Array.Empty<string>()
            : new[] { _text.Format("Block_ClientOpenCases", open.Count,
                string.Join("، ", open.Take(5).Select(c => c.Number))) };
    }
}

/// <summary>قضايا مفتوحة المحامي المسؤول — تمنع إيقافه.</summary>
public sealed class StaffOpenCasesRule : IArchiveRule<StaffMember>
{
    private readonly IRepository<Case> _cases;
    private readonly ILookupService _lookups;
    private readonly ITextProvider _text;

    public StaffOpenCasesRule(IRepository<Case> cases, ILookupService lookups, ITextProvider text)
    { _cases = cases; _lookups = lookups; _text = text; }

    public async Task<IReadOnlyList<string>> GetBlockersAsync(StaffMember record)
    {
        // Only the responsible lawyer is matched, so a member who appears only in TeamIds does not
        // block stopping.
        var open = await OpenCases.ListAsync(_cases, _lookups, c => c.ResponsibleLawyerId == record.Id);
        return open.Count == 0 ? Array.Empty<string>()
            : new[] { _text.Format("Block_StaffOpenCases", open.Count,
                string.Join("، ", open.Take(5).Select(c => c.Number))) };
    }
}
