/*
 * Builds a court directory tree and saves contact details for each court. GetTreeAsync reads the
 * degree, court type, court and circuit lookup lists plus every stored CourtInfo row. It nests
 * each court under the litigation degree whose Id matches the court's SecondaryParentId, then adds
 * a final group with a null Degree for courts that no listed degree holds. SaveInfoAsync checks
 * the edit permission and input lengths, inserts or updates the one CourtInfo row for a court, and
 * writes an audit entry describing what changed.
 */
using BrinoMex.Core.Abstractions;
using BrinoMex.Core.Audit;
using BrinoMex.Core.Common;
using BrinoMex.Core.Configuration;
using BrinoMex.Core.Security;

namespace BrinoMex.Core.Courts;

public sealed class CourtDirectoryService : ICourtDirectoryService
{
    private readonly ILookupService _lookups;
    private readonly IRepository<CourtInfo> _infos;
    private readonly IAuthorizationService _authz;
    private readonly IUserSession _session;
    private readonly AuditChangeDescriber _describer;
    private readonly IAuditService _audit;
    private readonly ITextProvider _text;

    public CourtDirectoryService(ILookupService lookups, IRepository<CourtInfo> infos, IAuthorizationService authz, IUserSession session, AuditChangeDescriber describer, IAuditService audit, ITextProvider text)
    {
        _lookups = lookups; _infos = infos; _authz = authz; _session = session; _describer = describer; _audit = audit; _text = text;
    }

    public async Task<IReadOnlyList<DegreeNode>> GetTreeAsync(bool includeInactive)
    {
        // A view refusal here is thrown as an exception, while SaveInfoAsync returns an edit
        // refusal as a failed result.
        if (!_authz.Can("courts", "view")) throw new PermissionDeniedException(_text.Get("Err_Forbidden"));

        var degrees = await _lookups.GetItemsAsync("LitigationDegrees", true);
        var types = await _lookups.GetItemsAsync("CourtTypes", true);
        var courts = await _lookups.GetItemsAsync("Courts", true);
        var circuits = await _lookups.GetItemsAsync("Circuits", true);
        // Keyed by CourtId so each court finds its info in one lookup; two stored rows with the
        // same CourtId make ToDictionary throw.
        var allInfo = (await _infos.GetAllAsync()).ToDictionary(i => i.CourtId);

        var visibleCourts = courts.Where(c => includeInactive || c.IsActive).ToList();
        // A court's own Degree is looked up in the full, unfiltered degree list, and a court with
        // no stored info gets an unsaved CourtInfo that holds only its CourtId.
        var result = degrees
            .Where(d => includeInactive || d.IsActive)
            .Select(d => new DegreeNode
            {
                Degree = d,
                Courts = visibleCourts.Where(c => c.SecondaryParentId == d.Id)
                    .Select(c => new CourtNode
                    {
                        Court = c,
                        CourtType = types.FirstOrDefault(t => t.Id == c.ParentId),
                        Degree = degrees.FirstOrDefault(x => x.Id == c.SecondaryParentId),
                        Info = allInfo.GetValueOrDefault(c.Id) ?? new CourtInfo { CourtId = c.Id },
                        Circuits = circuits.Where(x => x.ParentId == c.Id && (includeInactive || x.IsActive)).ToList()
                    }).ToList()
            }).ToList();

        // محاكم خارج أي درجة تقاضٍ
        var orphanCourts = visibleCourts.Where(c => result.All(r => r.Courts.All(n => n.Court.Id != c.Id))).ToList();
        // With includeInactive false, an active court under an inactive degree D lands in this
        // group, yet its Degree field still points to D.
        var orphanNodes = orphanCourts.Select(c => new CourtNode
        {
            Court = c,
            CourtType = types.FirstOrDefault(t => t.Id == c.ParentId),
            Degree = degrees.FirstOrDefault(x => x.Id == c.SecondaryParentId),
            Info = allInfo.GetValueOrDefault(c.Id) ?? new CourtInfo { CourtId = c.Id },
            Circuits = circuits.Where(x => x.ParentId == c.Id && (includeInactive || x.IsActive)).ToList()
        }).ToList();
        if (orphanNodes.Count > 0) result.Add(new DegreeNode { Degree = null, Courts = orphanNodes });

        return result;
    }

    public async Task<OperationResult> SaveInfoAsync(Guid courtId, string? address, string? phone, string? notes)
    {
        if (!_authz.Can("courts", "edit")) return OperationResult.Fail(_text.Get("Err_Forbidden"));
        var court = await _lookups.GetItemAsync("Courts", courtId);
        if (court is null) return OperationResult.Fail(_text.Get("Err_NotFound"));
        // Limits apply to the raw text before trimming, and null values always pass.
        if (address?.Length > 500 || phone?.Length > 100 || notes?.Length > 2000)
            return OperationResult.Fail(_text.Format("Err_NameTooLong", 2000));

        // Only the first match is used, so each court is treated as having at most one info row.
        var existing = (await _infos.FindAsync(i => i.CourtId == courtId)).FirstOrDefault();
        // Id, CreatedAt and CreatedBy carry over from an existing row, and blank fields are stored
        // as null.
        var updated = new CourtInfo
        {
            Id = existing?.Id ?? Guid.NewGuid(),
            CourtId = courtId,
            Address = NormalizeInfo(address),
            Phone = NormalizeInfo(phone),
            Notes = NormalizeInfo(notes),
            CreatedAt = existing?.CreatedAt ?? DateTime.Now,
            CreatedBy = existing?.CreatedBy ?? _session.Current?.User.Id,
            UpdatedAt = DateTime.Now,
            UpdatedBy = _session.Current?.User.Id
        };

        // Changes are described before the write; with no stored row they are compared against an
        // empty CourtInfo, so every filled field counts as new.
        var changes = await _describer.DescribeAsync(existing ?? new CourtInfo { CourtId = courtId }, updated);
        if (existing is null)
            await _infos.AddAsync(updated);
        else
            await _infos.UpdateAsync(updated);
        await _audit.LogAsync("Update", "Courts", _text.Format("Audit_CourtInfoUpdated", court.NameAr, changes), courtId.ToString(), null);
        return OperationResult.Ok();
    }

    /// <summary>يحذف الفراغات الجانبية ويعيد null لما هو فارغ.</summary>
    internal static string? NormalizeInfo(string? v)
        => string.IsNullOrWhiteSpace(v) ? null : v.Trim();
}
