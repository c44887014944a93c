/*
 * Holds the last backup time and file, both null until set.
 */
namespace BrinoMex.Core.Backup;

/// <summary>حالة آخر نسخة احتياطية.</summary>
public sealed class BackupState
{
    public DateTime? LastBackupAt { get; set; }
    public string? LastBackupFile { get; set; }
}
