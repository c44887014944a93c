/*
 * Packs the application's Data, Configuration and Files folders into one zip with a manifest,
 * optionally encrypts it, and restores such an archive by swapping those folders. Creating goes
 * through CreateCoreAsync, which validates the password, writes a temporary zip, encrypts or
 * copies it to a .partial file and then renames it, all under a one-at-a-time gate. Restoring
 * checks the administrator, opens the archive through OpenAsZipAsync, validates it with
 * ReadManifest and takes a safety backup through CreateCoreAsync. It then extracts into a staging
 * folder and moves folders back if a step fails. RunAutoBackupIfDueAsync drives the daily backups
 * from stored settings, records failures for hourly retry and prunes old automatic files; it writes
 * nothing while the licence gate refuses writes.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BrinoMex.Core.Abstractions;
using BrinoMex.Core.Audit;
using BrinoMex.Core.Backup;
using BrinoMex.Core.Branding;
using BrinoMex.Core.Common;
using BrinoMex.Core.Licensing;
using BrinoMex.Core.Notifications;
using BrinoMex.Core.Security;
using BrinoMex.Infrastructure.Storage;

namespace BrinoMex.Infrastructure.Backup;

public sealed class ZipBackupService : IBackupService
{
    /// <summary>
    /// Key under which the settings store keeps the time and path of the last successful backup of
    /// any kind.
    /// </summary>
    public const string StateKey = "BackupState";
    public const string SettingsKey = "BackupSettings";

    /// <summary>
    /// Used both to name automatic backups and to pick the files that PruneAutoBackups may delete,
    /// so a file named with a different prefix is never pruned.
    /// </summary>
    public const string AutoPrefix = "BRINOMEX-auto-";

    private const string ManifestName = "manifest.json";
    /// <summary>
    /// The only top-level folders under the root that are archived, accepted on restore and
    /// swapped; ReadManifest refuses any archive entry outside them.
    /// </summary>
    private static readonly string[] Sections = ["Data", "Configuration", "Files"];

    /// <summary>
    /// Lets only one backup be written at a time, whether manual, automatic or a restore's safety
    /// copy.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    private readonly IAppPaths _paths;
    private readonly ISettingsStore _settings;
    private readonly IUserSession _session;
    private readonly IAuthorizationService _authz;
    private readonly IRepository<User> _users;
    private readonly IRepository<Role> _roles;
    private readonly IPasswordHasher _hasher;
    private readonly ISecretProtector _secrets;
    private readonly IAuditService _audit;
    private readonly INotificationService _notifications;
    private readonly IAppLogger _logger;
    private readonly ITextProvider _text;
    private readonly ILicenseGate _license;

    public ZipBackupService(
        IAppPaths paths, ISettingsStore settings, IUserSession session,
        IAuthorizationService authz, IRepository<User> users, IRepository<Role> roles,
        IPasswordHasher hasher, ISecretProtector secrets, IAuditService audit,
        INotificationService notifications, IAppLogger logger, ITextProvider text,
        ILicenseGate license)
    {
        _paths = paths;
        _settings = settings;
        _session = session;
        _authz = authz;
        _users = users;
        _roles = roles;
        _hasher = hasher;
        _secrets = secrets;
        _audit = audit;
        _notifications = notifications;
        _logger = logger;
        _text = text;
        _license = license;
    }

    public string DefaultBackupFolder => _paths.BackupsDirectory;

    /// <summary>
    /// Decided by the file's header, not by its extension.
    /// </summary>
    public bool IsEncrypted(string file) => BackupCrypto.HasHeader(file);

    // -- Creating ---------------------------------------------------------

    public async Task<OperationResult<string>> CreateBackupAsync(string destination, string? password)
    {
        // Only manual backups check this permission; automatic and safety backups call
        // CreateCoreAsync directly.
        if (!_authz.Can("backup", "view"))
            return OperationResult<string>.Fail(_text.Get("Err_Forbidden"));

        var result = await CreateCoreAsync(destination, password, automatic: false);
        if (result.Success)
            await NotifyCurrent(_text.Get("Notif_BackupDoneTitle"), _text.Format("Notif_BackupDoneBody", result.Value!), NotificationSeverity.Success);
        else
            await NotifyCurrent(_text.Get("Notif_BackupFailedTitle"), result.ErrorText, NotificationSeverity.Error);
        return result;
    }

    /// <summary>
    /// allowPlain is set only by RestoreAsync, so its safety copy can be unencrypted even when
    /// settings require encryption.
    /// </summary>
    private async Task<OperationResult<string>> CreateCoreAsync(
        string destination, string? password, bool automatic, bool allowPlain = false)
    {
        var cfg = await GetSettingsAsync();
        if (string.IsNullOrEmpty(password) && cfg.RequireEncryption && !allowPlain)
            return OperationResult<string>.Fail(_text.Get("Err_BackupPasswordRequired"));
        // An empty password means an unencrypted archive; any non-empty password must have at
        // least 8 characters.
        if (!string.IsNullOrEmpty(password) && password.Length < IBackupService.MinPasswordLength)
            return OperationResult<string>.Fail(_text.Format("Err_PasswordLength", IBackupService.MinPasswordLength));
        // Input is validated before waiting, so a rejected request never queues behind a running
        // backup.
        await _gate.WaitAsync();
        string? tempZip = null;
        try
        {
            var target = Path.GetFullPath(destination);
            var encrypted = !string.IsNullOrEmpty(password);
            // ChangeExtension replaces any extension the caller gave, so a destination ending in
            // ".zip" becomes ".aglexbak" when a password is set; a name without a dot just gets
            // the extension appended.
            target = Path.ChangeExtension(target, encrypted ? ".aglexbak" : ".zip");
            var dir = Path.GetDirectoryName(target);
            if (dir is not null)
                Directory.CreateDirectory(dir);

            // The zip is built in the system temp folder so a half-written archive never appears
            // at the destination.
            tempZip = Path.Combine(Path.GetTempPath(), $"brinomex-{Guid.NewGuid():N}.zip");

            // Compress first, then encrypt the finished zip.
            await Task.Run(() => WriteZip(tempZip, encrypted));

            // Writing to a .partial file and renaming it afterwards means the final name only ever
            // holds a complete file, and an existing backup there is replaced only once the new
            // one is finished.
            var partial = target + ".partial";
            if (encrypted)
                await Task.Run(() => BackupCrypto.Encrypt(tempZip, partial, password!));
            else
                File.Copy(tempZip, partial, overwrite: true);

            File.Move(partial, target, overwrite: true);

            // Recorded only after the rename succeeded; a failed backup leaves the previous state
            // in place.
            await _settings.SaveAsync(StateKey, new BackupState
            {
                LastBackupAt = DateTime.Now,
                LastBackupFile = target,
            });
            await _audit.LogAsync("Backup", "Backup",
                _text.Format(automatic ? "Audit_AutoBackupCreated" : "Audit_BackupCreated", target)
                + (encrypted ? "" : " · " + _text.Get("Audit_BackupUnencrypted")));
            return OperationResult<string>.Ok(target);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                        or ArgumentException or NotSupportedException or CryptographicException)
        {
            _logger.Error("Backup failed", ex);
            // The partial path is rebuilt from the arguments the same way as above, because target
            // and partial are scoped to the try block.
            TryDeleteFile(Path.ChangeExtension(Path.GetFullPath(destination),
                string.IsNullOrEmpty(password) ? ".zip" : ".aglexbak") + ".partial");
            return OperationResult<string>.Fail(_text.Format("Err_BackupFailed", ex.Message));
        }
        finally
        {
            // Runs on success and failure alike: the temporary zip is always removed and the gate
            // always released, so a failed backup cannot block later ones.
            if (tempZip is not null) TryDeleteFile(tempZip);
            _gate.Release();
        }
    }

    private void WriteZip(string zipPath, bool encrypted)
    {
        // The manifest is written first and each file is named relative to the root with forward
        // slashes, for example "Data/users.json", which is the form ReadManifest's section check
        // expects.
        using var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create);

        var manifest = new BackupManifest
        {
            Product = "AG LEX",
            Version = ProductInfo.Version,
            CreatedAt = DateTime.Now,
            CreatedBy = _session.Current?.User.Username ?? "auto",
            Encrypted = encrypted,
        };
        using (var entry = zip.CreateEntry(ManifestName).Open())
            JsonSerializer.Serialize(entry, manifest, JsonFileStore.Options);

        foreach (var section in Sections)
        {
            var folder = Path.Combine(_paths.Root, section);
            // A missing section folder is skipped; the archive then lacks that section, and a
            // restore from it leaves that section empty.
            if (!Directory.Exists(folder)) continue;
            foreach (var file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories))
            {
                if (IsTransient(file)) continue;
                var name = Path.GetRelativePath(_paths.Root, file).Replace('\\', '/');
                // FileShare.ReadWrite lets files that the running application holds open still be
                // read.
                using var source = new FileStream(file, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite);
                using var dest = zip.CreateEntry(name, CompressionLevel.Optimal).Open();
                source.CopyTo(dest);
            }
        }
    }

    // -- Inspecting and restoring ----------------------------------------

    public async Task<OperationResult<BackupManifest>> InspectAsync(string file, string? password)
    {
        var zip = await OpenAsZipAsync(file, password);
        if (!zip.Success) return OperationResult<BackupManifest>.From(zip);
        // Disposing the TempZip deletes a decrypted temporary copy; a plain backup file is left
        // untouched.
        try { return ReadManifest(zip.Value!.Path); }
        finally { zip.Value!.Dispose(); }
    }

    public async Task<OperationResult<string>> RestoreAsync(
        string file, string? backupPassword, string? administratorPassword)
    {
        // Restoring replaces the whole database, so it asks again for the
        // administrator's own password before it starts.
        if (_session.Current is not { Role.IsAdministrator: true })
            return OperationResult<string>.Fail(_text.Get("Err_RestoreAdminOnly"));
        // The user is reloaded from the repository so the password is checked against the stored
        // hash rather than the session's copy; a null password is compared as an empty string.
        var admin = await _users.GetByIdAsync(_session.Current.User.Id);
        if (admin is null || !_hasher.Verify(administratorPassword ?? "", admin.PasswordHash))
        {
            await _audit.LogAsync("AccessDenied", "Backup", _text.Get("Audit_RestorePasswordWrong"));
            return OperationResult<string>.Fail(_text.Get("Err_CurrentPasswordWrong"));
        }

        var zip = await OpenAsZipAsync(file, backupPassword);
        if (!zip.Success) return OperationResult<string>.From(zip);

        try
        {
            var manifest = ReadManifest(zip.Value!.Path);
            if (!manifest.Success) return OperationResult<string>.From(manifest);

            // A safeguard of where things stand now.
            var safetyFolder = Path.Combine(_paths.BackupsDirectory,
                $"BRINOMEX-before-restore-{DateTime.Now:yyyyMMdd-HHmmss}");
            // The safety copy is encrypted with the backup's password when one was given and is
            // otherwise written plain; if it cannot be made the restore stops before anything is
            // touched.
            var safety = await CreateCoreAsync(safetyFolder, backupPassword, automatic: false, allowPlain: true);
            if (!safety.Success)
                return OperationResult<string>.Fail(
                    _text.Format("Err_RestoreSafetyFailed", safety.ErrorText));
            // Logged before the folders are swapped, so the entry is written even when the
            // extraction below fails.
            await _audit.LogAsync("Restore", "Backup", _text.Format("Audit_BackupRestored", file, safety.Value!));

            // Extract into a staging folder first; only when everything has been
            // extracted are the live folders replaced, folder by folder.
            var staging = Path.Combine(_paths.Root, "_restore_" + DateTime.Now.ToString("yyyyMMddHHmmss"));
            var old = staging + "_previous";
            try
            {
                await Task.Run(() =>
                {
                    // ReadManifest has already refused entries with "..", a colon, a backslash or
                    // a top folder outside Sections, so every extracted path stays under staging.
                    ZipFile.ExtractToDirectory(zip.Value.Path, staging);
                    Directory.CreateDirectory(old);
                    foreach (var section in Sections)
                    {
                        var live = Path.Combine(_paths.Root, section);
                        // Per section, the live folder is moved aside into old and the extracted
                        // one moved into its place; a section the backup lacks becomes an empty
                        // folder rather than keeping the current data.
                        if (Directory.Exists(live))
                            Directory.Move(live, Path.Combine(old, section));
                        var fresh = Path.Combine(staging, section);
                        if (Directory.Exists(fresh))
                            Directory.Move(fresh, live);
                        else
                            Directory.CreateDirectory(live);
                    }
                });
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                // Put the previous live folders back so the install is not left
                // half-empty when the restore fails part way through.
                _logger.Error("Restore failed, rolling back", ex);
                // Only sections that actually reached old are put back; a section whose move never
                // happened is still live and is left alone.
                foreach (var section in Sections)
                {
                    var moved = Path.Combine(old, section);
                    var live = Path.Combine(_paths.Root, section);
                    try
                    {
                        if (!Directory.Exists(moved)) continue;
                        // Removes whatever extracted data had already been moved into the live
                        // position before the previous folder is moved back.
                        if (Directory.Exists(live)) Directory.Delete(live, recursive: true);
                        Directory.Move(moved, live);
                    }
                    catch (Exception rollback)
                    {
                        // Each section is rolled back on its own, so a failure here is logged and
                        // the remaining sections are still tried.
                        _logger.Error($"Rollback of {section} failed", rollback);
                    }
                }
                // The message includes the safety backup's path so the user can restore from it by
                // hand.
                return OperationResult<string>.Fail(_text.Format("Err_RestoreFailed", ex.Message, safety.Value!));
            }
            finally
            {
                // Staging is removed whether or not the restore succeeded; old is removed only on
                // success below, so sections that could not be rolled back remain in it.
                TryDeleteDirectory(staging);
            }

            TryDeleteDirectory(old);
            return OperationResult<string>.Ok(safety.Value!);
        }
        finally
        {
            // Deletes the decrypted temporary zip, if one was made, on every exit path after
            // opening.
            zip.Value!.Dispose();
        }
    }

    /// <summary>An encrypted backup is decrypted into a temporary zip that must
    /// be deleted once it has been read; a plain backup is used in place.</summary>
    private async Task<OperationResult<TempZip>> OpenAsZipAsync(string file, string? password)
    {
        if (!File.Exists(file))
            return OperationResult<TempZip>.Fail(_text.Get("Err_FileNotFound"));
        if (!BackupCrypto.HasHeader(file))
            return OperationResult<TempZip>.Ok(new TempZip(file, temporary: false));
        if (string.IsNullOrEmpty(password))
            return OperationResult<TempZip>.Fail(_text.Get("Err_BackupPasswordNeeded"));

        var temp = Path.Combine(Path.GetTempPath(), $"brinomex-restore-{Guid.NewGuid():N}.zip");
        try
        {
            await Task.Run(() => BackupCrypto.Decrypt(file, temp, password));
            return OperationResult<TempZip>.Ok(new TempZip(temp, temporary: true));
        }
        catch (Exception ex) when (ex is CryptographicException or EndOfStreamException or IOException)
        {
            // Any decryption failure, whether bad password, truncated file or read error, is
            // reported as a wrong password after the partly written temp file is deleted.
            TryDeleteFile(temp);
            _logger.Warn("Backup decryption failed: " + ex.Message);
            return OperationResult<TempZip>.Fail(_text.Get("Err_BackupPasswordWrong"));
        }
    }

    private OperationResult<BackupManifest> ReadManifest(string zipPath)
    {
        try
        {
            using var archive = ZipFile.OpenRead(zipPath);
            var entry = archive.GetEntry(ManifestName);
            if (entry is null)
                return OperationResult<BackupManifest>.Fail(_text.Get("Err_BackupInvalid"));
            using var stream = entry.Open();
            var manifest = JsonSerializer.Deserialize<BackupManifest>(stream, JsonFileStore.Options);
            // The product name must match what WriteZip stamps, which keeps unrelated zips from
            // being restored.
            if (manifest is null || manifest.Product != "AG LEX")
                return OperationResult<BackupManifest>.Fail(_text.Get("Err_BackupInvalid"));

            // An entry outside the known sections, or whose name walks outside the
            // install folder, makes the whole backup refused rather than merely
            // having that entry skipped.
            var foreign = archive.Entries.Any(e =>
                e.FullName != ManifestName &&
                !Sections.Any(s => e.FullName.StartsWith(s + "/", StringComparison.Ordinal)));
            if (foreign)
                return OperationResult<BackupManifest>.Fail(_text.Get("Err_BackupInvalid"));

            // For example "Data/../../x" fails on the ".." part, a name containing a colon fails
            // as a possible drive path, and any backslash fails outright.
            var unsafeName = archive.Entries.Any(e =>
                e.FullName.Replace('\\', '/').Split('/').Any(part => part == "..")
                || e.FullName.Contains(':') || e.FullName.Contains('\\'));
            if (unsafeName)
                return OperationResult<BackupManifest>.Fail(_text.Get("Err_BackupInvalid"));

            return OperationResult<BackupManifest>.Ok(manifest);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or JsonException or UnauthorizedAccessException)
        {
            return OperationResult<BackupManifest>.Fail(_text.Get("Err_BackupInvalid"));
        }
    }

    // -- State and settings ----------------------------------------------

    public Task<BackupState> GetStateAsync()
        => _settings.GetAsync<BackupState>(StateKey);

    public Task<BackupSettings> GetSettingsAsync()
        => _settings.GetAsync<BackupSettings>(SettingsKey);

    public async Task<OperationResult> SaveSettingsAsync(BackupSettings updated, string? autoPassword)
    {
        // The page sends only its own fields: the record of the automatic runs and a password
        // set earlier are carried over from what is stored.
        var current = await GetSettingsAsync();
        updated.LastAutoBackupAt = current.LastAutoBackupAt;
        updated.LastAutoAttemptAt = current.LastAutoAttemptAt;
        updated.LastAutoError = current.LastAutoError;
        // A new password is stored only in protected form; the plain text is not written to
        // settings.
        if (!string.IsNullOrEmpty(autoPassword))
        {
            if (autoPassword.Length < IBackupService.MinPasswordLength)
                return OperationResult.Fail(_text.Format("Err_PasswordLength", IBackupService.MinPasswordLength));
            updated.ProtectedAutoPassword = _secrets.Protect(autoPassword);
        }
        else if (!updated.RequireEncryption)
        {
            updated.ProtectedAutoPassword = null;
        }
        else
        {
            updated.ProtectedAutoPassword ??= current.ProtectedAutoPassword;
        }
        await _settings.SaveAsync(SettingsKey, updated);
        return OperationResult.Ok();
    }

    /// <summary>Called from the background loop: writes one file into the chosen
    /// folder, at most once per day, and tells the administrators when it fails.</summary>
    public async Task<OperationResult<string>?> RunAutoBackupIfDueAsync()
    {
        // In read-only mode nothing can change, so there is nothing new to back up.
        if (!_license.CanWrite) return null;
        var cfg = await GetSettingsAsync();
        if (!cfg.AutoDaily || string.IsNullOrWhiteSpace(cfg.AutoFolder)) return null;
        // A null last-backup time never equals today, so a first run always proceeds.
        if (cfg.LastAutoBackupAt?.Date == DateTime.Today) return null;

        // A failure is retried at most once an hour, not on every tick of the loop.
        if (cfg.LastAutoAttemptAt is { } attempt)
        {
            // For example, after a failed attempt at 10:00 a tick at 10:30 is skipped and one at
            // 11:05 retries; without a stored error there is no wait.
            if (cfg.LastAutoError is not null && DateTime.Now - attempt < TimeSpan.FromHours(1))
                return null;
        }

        string? password = null;
        if (cfg.HasAutoPassword)
        {
            // A stored password that can no longer be unprotected counts as a failure rather than
            // silently falling back to a plain backup.
            password = _secrets.Unprotect(cfg.ProtectedAutoPassword);
            if (password is null)
                return await AutoFailedAsync(cfg, _text.Get("Err_AutoPasswordUnreadable"));
        }
        else if (cfg.RequireEncryption)
        {
            return await AutoFailedAsync(cfg, _text.Get("Err_AutoPasswordRequired"));
        }

        // No extension here; CreateCoreAsync adds ".zip" or ".aglexbak", and the timestamp in the
        // name is what pruning sorts on.
        var destination = Path.Combine(cfg.AutoFolder, AutoPrefix + DateTime.Now.ToString("yyyyMMdd-HHmmss"));
        var result = await CreateCoreAsync(destination, password, automatic: true);
        if (!result.Success)
            return await AutoFailedAsync(cfg, result.ErrorText);

        // Saved before pruning, so a pruning error cannot make the same day's backup run again.
        cfg.LastAutoBackupAt = DateTime.Now;
        cfg.LastAutoAttemptAt = DateTime.Now;
        cfg.LastAutoError = null;
        await _settings.SaveAsync(SettingsKey, cfg);
        // Pruning runs only after a successful backup, so a failing day never deletes older
        // copies.
        PruneAutoBackups(cfg.AutoFolder, cfg.KeepCount);
        return result;
    }

    private async Task<OperationResult<string>?> AutoFailedAsync(BackupSettings cfg, string error)
    {
        // The attempt time and error feed the hourly retry check in RunAutoBackupIfDueAsync.
        cfg.LastAutoAttemptAt = DateTime.Now;
        cfg.LastAutoError = error;
        await _settings.SaveAsync(SettingsKey, cfg);
        _logger.Error("Automatic backup failed: " + error);
        await _audit.LogAsync("Backup", "Backup", _text.Format("Audit_AutoBackupFailed", error), null, "system");

        // The administrators are told; one notification per day.
        var roles = await _roles.GetAllAsync();
        var adminRoles = roles.Where(r => r.IsAdministrator).Select(r => r.Id).ToHashSet();
        var users = await _users.GetAllAsync();
        foreach (var admin in users.Where(u => u.IsActive && adminRoles.Contains(u.RoleId)))
            await _notifications.AddOnceAsync(admin.Id, $"autobackup-failed:{DateTime.Today:yyyyMMdd}",
                _text.Get("Notif_AutoBackupFailedTitle"), error, NotificationSeverity.Error);

        return OperationResult<string>.Fail(error);
    }

    /// <summary>Keeps the newest <paramref name="keep"/> automatic backups and
    /// removes the rest. Only the program's own files, and only in that folder.</summary>
    private void PruneAutoBackups(string folder, int keep)
    {
        try
        {
            // Names carry a yyyyMMdd-HHmmss stamp, so ordinal descending order puts the newest
            // first; with keep 3 and five files, the two oldest are deleted, and with keep 0 all
            // of them are.
            var files = Directory.EnumerateFiles(folder, AutoPrefix + "*")
                .Where(f => f.EndsWith(".aglexbak", StringComparison.OrdinalIgnoreCase)
                            || f.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(Path.GetFileName, StringComparer.Ordinal)
                .Skip(keep)
                .ToList();
            foreach (var f in files) TryDeleteFile(f);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.Warn("Pruning automatic backups failed: " + ex.Message);
        }
    }

    /// <summary>A quick copy of the configuration folder into a dated backup folder.</summary>
    public Task<string> BackupConfigurationAsync()
        => Task.Run(() =>
        {
            // A plain folder copy rather than an archive, placed under the backups directory in a
            // timestamped subfolder.
            var folder = Path.Combine(_paths.BackupsDirectory, "Configuration",
                DateTime.Now.ToString("yyyyMMdd-HHmmss"));
            CopyDirectory(_paths.ConfigurationDirectory, folder);
            return folder;
        });

    /// <remarks>The recipient is the current account only.</remarks>
    private async Task NotifyCurrent(string title, string? body, NotificationSeverity severity)
    {
        // With no signed-in user nothing is sent.
        var who = _session.Current?.User.Id;
        if (who is { } id)
            await _notifications.AddAsync(id, title, body, severity);
    }

    // -- Small runtime helpers -------------------------------------------

    private static void CopyDirectory(string source, string target)
    {
        // The target is created even when the source is missing, so the caller then gets an empty
        // folder.
        Directory.CreateDirectory(target);
        if (!Directory.Exists(source)) return;
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            if (IsTransient(file)) continue;
            var dest = Path.Combine(target, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            File.Copy(file, dest, overwrite: true);
        }
    }

    /// <summary>
    /// Temporary, .bak and ".corrupt-" files are left out of both archives and configuration
    /// copies.
    /// </summary>
    private static bool IsTransient(string file)
        => file.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)
           || file.EndsWith(".bak", StringComparison.OrdinalIgnoreCase)
           || file.Contains(".corrupt-", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Failures are swallowed because every caller uses this only for cleanup.
    /// </summary>
    private static void TryDeleteFile(string file)
    {
        try { if (File.Exists(file)) File.Delete(file); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    private void TryDeleteDirectory(string dir)
    {
        try { if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true); }
        catch (Exception ex) { _logger.Warn($"Could not delete {dir}: {ex.Message}"); }
    }

    /// <summary>
    /// Wraps the zip path that OpenAsZipAsync hands out; Dispose deletes the file only when it was
    /// a decrypted temporary copy.
    /// </summary>
    private sealed class TempZip(string path, bool temporary) : IDisposable
    {
        public string Path { get; } = path;
        public void Dispose() { if (temporary) TryDeleteFile(Path); }
    }
}
