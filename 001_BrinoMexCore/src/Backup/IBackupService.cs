/*
 * Backup and restore contract. CreateBackupAsync writes a snapshot and InspectAsync reads its
 * manifest without restoring anything. RestoreAsync needs both the backup password and the
 * administrator password. Results come back as OperationResult, so failures reach the caller as
 * values rather than exceptions. The automatic path is driven by settings and state:
 * SaveSettingsAsync stores the settings, and RunAutoBackupIfDueAsync checks whether a run is due
 * before doing anything.
 */
using BrinoMex.Core.Common;

namespace BrinoMex.Core.Backup;

public interface IBackupService
{
    /// <summary>
    /// Extension used for encrypted backup files.
    /// </summary>
    public const string EncryptedExtension = ".aglexbak";
    /// <summary>الحدّ الأدنى لطول كلمة المرور.</summary>
    public const int MinPasswordLength = 8;

    /// <summary>Exports a portable ZIP snapshot (optionally encrypted).</summary>
    Task<OperationResult<string>> CreateBackupAsync(string destination, string? password);

    /// <summary>True when the file is an encrypted backup requiring a password.</summary>
    bool IsEncrypted(string file);

    /// <summary>Reads the manifest of a backup for preview (password when encrypted).</summary>
    Task<OperationResult<BackupManifest>> InspectAsync(string file, string? password);

    /// <summary>
    /// Restores a backup: validates the file, snapshots the current data first,
    /// then replaces data and configuration. Requires re-login afterwards.
    /// </summary>
    Task<OperationResult<string>> RestoreAsync(string file, string? backupPassword, string? administratorPassword);

    /// <summary>Exports a lightweight export of configuration + users only.</summary>
    Task<string> BackupConfigurationAsync();

    Task<BackupState> GetStateAsync();
    Task<BackupSettings> GetSettingsAsync();

    /// <summary>Saves backup settings; when AutoEnabled, an encryption password is
    /// required so the secret can be protected with DPAPI.</summary>
    Task<OperationResult> SaveSettingsAsync(BackupSettings settings, string? autoPassword);

    /// <summary>Runs the daily automatic backup when due and the destination is available.
    /// Returns the result, or null when nothing ran.</summary>
    Task<OperationResult<string>?> RunAutoBackupIfDueAsync();

    string DefaultBackupFolder { get; }
}
