/*
 * Holds the descriptive data for one stored file; StoredAt takes the local time at construction.
 */
namespace BrinoMex.Core.Files;

/// Metadata of a file kept in the file store.
public sealed class StoredFile
{
    /// Path relative to the store root.
    public string RelativePath { get; set; } = "";
    public string OriginalName { get; set; } = "";
    public long Size { get; set; }
    public string Sha256 { get; set; } = "";
    public DateTime StoredAt { get; set; } = DateTime.Now;
}
