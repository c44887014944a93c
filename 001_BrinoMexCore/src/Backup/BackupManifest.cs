/*
 * Settable metadata for a backup; FormatVersion starts at 1 and the strings default to empty.
 */
namespace BrinoMex.Core.Backup;

public sealed class BackupManifest
{
    public int FormatVersion { get; set; } = 1;
    public string Product { get; set; } = "";
    public string Version { get; set; } = "";
    public DateTime CreatedAt { get; set; }
    public string CreatedBy { get; set; } = "";
    public bool Encrypted { get; set; }
}
