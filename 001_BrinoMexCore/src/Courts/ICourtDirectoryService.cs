using BrinoMex.Core.Common;
using BrinoMex.Core.Configuration;

namespace BrinoMex.Core.Courts;

/// <summary>
/// Read-mostly view of the degrees-and-courts tree plus saving the
/// extra detail a court row stores. Structural editing stays with the
/// lookup service; this service only reads the structure and persists
/// the court <see cref="CourtExtras"/> side file.
/// </summary>
public interface ICourtDirectoryService
{
    /// <summary>The 3-level tree (degree ← court type ← court) with each court's detail.</summary>
    Task<IReadOnlyList<DegreeNode>> GetTreeAsync(bool includeInactive);

    /// <summary>Saves address/phone/notes for a court; reports duplicate phones as a warning.</summary>
    Task<OperationResult> SaveInfoAsync(Guid courtId, string? address, string? phone, string? notes);
}
