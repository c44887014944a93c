/*
 * Archive state kept on the record itself: a flag plus when, by which user id and why, the last
 * three nullable.
 */
namespace BrinoMex.Core.Common;

/// <summary>
/// Business records can be archived (hidden from active use) and restored.
/// Archived file copies stay in the living external archive layer (later files module).
/// </summary>
public interface IArchivable
{
    bool IsArchived { get; set; }
    DateTime? ArchivedAt { get; set; }
    Guid? ArchivedBy { get; set; }
    string? ArchiveReason { get; set; }
}
