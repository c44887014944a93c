/*
 * Backup preferences plus a record of the last automatic run; by default encryption is required
 * and KeepCount is 7, and HasAutoPassword is true only when ProtectedAutoPassword is non-empty.
 */
namespace BrinoMex.Core.Backup;

/// <summary>إعدادات النسخ الاحتياطي.</summary>
public sealed class BackupSettings
{
    public bool AutoDaily { get; set; }
    public string? AutoFolder { get; set; }
    public bool RequireEncryption { get; set; } = true;
    public int KeepCount { get; set; } = 7;

    public string? ProtectedAutoPassword { get; set; }
    public DateTime? LastAutoBackupAt { get; set; }

    /// <summary>وقت آخر محاولة نسخ تلقائي.</summary>
    public DateTime? LastAutoAttemptAt { get; set; }
    public string? LastAutoError { get; set; }

    public bool HasAutoPassword => !string.IsNullOrEmpty(ProtectedAutoPassword);
}
