/*
 * Case service contract. Reads are narrowed by the current user's access policy, and writes return
 * OperationResult so failures reach the caller as values. Status moves have their own methods,
 * ChangeStatusAsync and SaveStageAsync, which also record history. Archiving follows a
 * check-then-act order: GetArchiveBlockersAsync lists the reasons, ArchiveAsync takes an optional
 * reason and RestoreAsync reverses it.
 */
using BrinoMex.Core.Common;
using BrinoMex.Core.Configuration;

namespace BrinoMex.Core.Cases;

/// <summary>
/// Cases in their Basic variant: one people
/// module, one case core, one status module, one stage module, one
/// relationship "written by lawyer". Everything organizational arrives later
/// by composition; LAW_CASE stays the single link between profession and case.
/// </summary>
public interface ICaseService
{
    /// <summary>Cases narrowed by the current user's access policy: a
    /// lawyer without Reports.ViewAll sees only their own assigned cases.</summary>
    Task<IReadOnlyList<Case>> SearchAsync(CaseQuery query);

    Task<Case?> GetAsync(Guid id);

    /// <summary>True when the case is not archived. Archived cases (and
    /// archived clients) never receive new facts.</summary>
    Task<bool> IsOpenAsync(Case c);

    /// <summary>Active cases (plus the current one when editing) as selection
    /// options; the dialog never invents new options.</summary>
    Task<IReadOnlyList<CaseOption>> GetOptionsAsync(Guid? currentId = null);

    /// <summary>
    /// Creation returns the stored case inside the result; update returns only success or failure.
    /// </summary>
    Task<OperationResult<Case>> CreateAsync(Case c);
    Task<OperationResult> UpdateAsync(Case c);

    /// <summary>Moves to another status, stamps changed-at/by, writes one
    /// status-history row and keeps the case list row in sync (one save).</summary>
    Task<OperationResult> ChangeStatusAsync(Guid caseId, Guid statusId, string? note);

    /// <summary>Saves the editable status-and-stage view: status change (when
    /// it differs and its module is installed), stage update (when installed),
    /// complexity and stage note.</summary>
    Task<OperationResult> SaveStageAsync(Guid caseId, CaseStage stage);

    /// <summary>
    /// Reasons that block archiving, to show before ArchiveAsync is called; as with IArchiveRule,
    /// an empty list allows it.
    /// </summary>
    Task<IReadOnlyList<string>> GetArchiveBlockersAsync(Guid id);
    Task<OperationResult> ArchiveAsync(Guid id, string? reason);
    Task<OperationResult> RestoreAsync(Guid id);
}
