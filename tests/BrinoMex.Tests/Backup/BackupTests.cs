/*
 * Backup and restore through ZipBackupService as AddBrinoMexCore joins it, on a temporary data
 * root: backing up now (plain and encrypted), restoring (administrator, passwords, damaged
 * files, safety copy), the automatic-backup settings and the automatic daily backup, which
 * writes nothing in read-only mode.
 */
using System.IO.Compression;
using BrinoMex.Core.Abstractions;
using BrinoMex.Core.Audit;
using BrinoMex.Core.Backup;
using BrinoMex.Core.Notifications;
using BrinoMex.Infrastructure.Licensing;
using BrinoMex.Tests.Records;
using BrinoMex.Tests.Support;

namespace BrinoMex.Tests.Backup;

/// <summary>
/// Every test works under TestHost's temporary data root, reached through host.Paths.
/// </summary>
public class BackupTests
{
    private const string Password = "Backup123";

    [Fact]
    public async Task BackUpNow_PlainAndEncrypted_RecordsStateAuditAndNotification()
    {
        using var host = new TestHost();
        await host.SignInAdminAsync();
        var backup = host.Get<IBackupService>();
        var target = Path.Combine(host.Paths.BackupsDirectory, "manual");

        // Encryption is required by default, and a password needs eight characters.
        Assert.Equal("Err_BackupPasswordRequired", (await backup.CreateBackupAsync(target, null)).ErrorText);
        // A five-character password is refused; the code is prefixed Err_PasswordLength, followed
        // by more text.
        Assert.StartsWith("Err_PasswordLength", (await backup.CreateBackupAsync(target, "short")).ErrorText);

        var encrypted = await backup.CreateBackupAsync(target, Password);
        Assert.True(encrypted.Success, encrypted.ErrorText);
        // Encrypted backups get the .aglexbak extension, and IsEncrypted recognises the file.
        Assert.EndsWith(".aglexbak", encrypted.Value);
        Assert.True(backup.IsEncrypted(encrypted.Value!));

        // Turning RequireEncryption off lets a null password through; the null second argument
        // sets no auto password.
        Assert.True((await backup.SaveSettingsAsync(new BackupSettings { RequireEncryption = false }, null)).Success);
        var plain = await backup.CreateBackupAsync(target, null);
        Assert.True(plain.Success, plain.ErrorText);
        Assert.False(backup.IsEncrypted(plain.Value!));
        // A plain backup is an ordinary zip, with manifest.json and the data files under Data/.
        using (var zip = ZipFile.OpenRead(plain.Value!))
        {
            Assert.NotNull(zip.GetEntry("manifest.json"));
            Assert.Contains(zip.Entries, e => e.FullName == "Data/users.json");
        }

        // The state records the path of the most recent backup.
        Assert.Equal(plain.Value, (await backup.GetStateAsync()).LastBackupFile);
        var audit = await host.Get<IAuditService>().QueryAsync(null, null, null, null);
        // Both backups, encrypted and plain, each left one audit entry and one notification.
        Assert.Equal(2, audit.Count(e => e.Details.StartsWith("Audit_BackupCreated")));
        var notes = await host.Get<INotificationService>().GetForCurrentUserAsync();
        Assert.Equal(2, notes.Count(n => n.Title == "Notif_BackupDoneTitle"));
    }

    [Fact]
    public async Task BackUpNow_NeedsBackupPermission()
    {
        using var host = new TestHost();
        await host.SignInAdminAsync();
        // The other user holds only dashboard.view, without the backup permission.
        await host.UserAsync("other", "dashboard.view");
        await host.SignInAsAsync("other");

        var result = await host.Get<IBackupService>().CreateBackupAsync(
            Path.Combine(host.Paths.BackupsDirectory, "x"), Password);

        Assert.Equal("Err_Forbidden", result.ErrorText);
        // The refusal comes before anything is written, so the backups folder stays empty.
        Assert.Empty(Directory.GetFiles(host.Paths.BackupsDirectory));
    }

    [Fact]
    public async Task Restore_ChecksAdministratorAndPasswords_TakesSafetyCopy_ReplacesFolders()
    {
        using var host = new TestHost();
        await host.SignInAdminAsync();
        var backup = host.Get<IBackupService>();
        // The marker's content shows which snapshot of the Files folder is live.
        var marker = Path.Combine(host.Paths.FilesDirectory, "marker.txt");
        File.WriteAllText(marker, "before");
        var file = (await backup.CreateBackupAsync(Path.Combine(host.Paths.BackupsDirectory, "b"), Password)).Value!;

        // After the backup, the marker changes and a new config file appears. Restore must bring
        // back "before" and remove the extra file, not merge.
        File.WriteAllText(marker, "after");
        var added = Path.Combine(host.Paths.ConfigurationDirectory, "added.json");
        File.WriteAllText(added, "{}");

        // The third argument is the signed-in administrator's password; a wrong one is reported
        // even though the backup password is right.
        Assert.Equal("Err_CurrentPasswordWrong", (await backup.RestoreAsync(file, Password, "wrong")).ErrorText);
        Assert.Equal("Err_BackupPasswordWrong", (await backup.RestoreAsync(file, "Wrong1234", TestHost.AdminPassword)).ErrorText);
        var cut = Path.Combine(host.Paths.BackupsDirectory, "cut.aglexbak");
        var bytes = File.ReadAllBytes(file);
        // A backup cut in half is reported as a wrong backup password rather than as a damaged
        // file.
        File.WriteAllBytes(cut, bytes[..(bytes.Length / 2)]);
        Assert.Equal("Err_BackupPasswordWrong", (await backup.RestoreAsync(cut, Password, TestHost.AdminPassword)).ErrorText);
        var foreign = Path.Combine(host.Paths.BackupsDirectory, "foreign.zip");
        // A zip with a data file but no manifest.json is rejected as invalid; the password is null
        // because the zip is not encrypted.
        using (var zip = ZipFile.Open(foreign, ZipArchiveMode.Create))
            zip.CreateEntry("Data/users.json");
        Assert.Equal("Err_BackupInvalid", (await backup.RestoreAsync(foreign, null, TestHost.AdminPassword)).ErrorText);
        // None of the failed restores touched the live data.
        Assert.Equal("after", File.ReadAllText(marker));

        var restored = await backup.RestoreAsync(file, Password, TestHost.AdminPassword);

        Assert.True(restored.Success, restored.ErrorText);
        // On success, Value is the path of the safety backup.
        Assert.True(File.Exists(restored.Value), "the safety backup is written before the swap");
        Assert.Equal("before", File.ReadAllText(marker));
        // added.json is gone, so the configuration folder was replaced as a whole.
        Assert.False(File.Exists(added));
        // No _restore_ working folders are left under the root.
        Assert.Empty(Directory.GetDirectories(host.Paths.Root, "_restore_*"));
    }

    [Fact]
    public async Task Restore_IsForAdministratorsOnly()
    {
        using var host = new TestHost();
        await host.SignInAdminAsync();
        var file = (await host.Get<IBackupService>().CreateBackupAsync(
            Path.Combine(host.Paths.BackupsDirectory, "b"), Password)).Value!;
        await host.UserAsync("other", "dashboard.view");
        await host.SignInAsAsync("other");

        // Even with a current password given, a user without the administrator role is refused.
        var result = await host.Get<IBackupService>().RestoreAsync(file, Password, "Passw0rd!");

        Assert.Equal("Err_RestoreAdminOnly", result.ErrorText);
    }

    [Fact]
    public async Task AutoSettings_StorePasswordProtected_AndKeepItOnLaterSaves()
    {
        using var host = new TestHost();
        await host.SignInAdminAsync();
        var backup = host.Get<IBackupService>();
        // The auto folder sits beside the data root, not inside it.
        var folder = Path.Combine(host.Paths.Root, "..", "auto");

        Assert.StartsWith("Err_PasswordLength", (await backup.SaveSettingsAsync(
            new BackupSettings { AutoDaily = true, AutoFolder = folder }, "short")).ErrorText);
        Assert.True((await backup.SaveSettingsAsync(
            new BackupSettings { AutoDaily = true, AutoFolder = folder, KeepCount = 3 }, "AutoPass123")).Success);

        var saved = await backup.GetSettingsAsync();
        Assert.True(saved.AutoDaily);
        Assert.Equal(3, saved.KeepCount);
        Assert.True(saved.HasAutoPassword);
        // No configuration file contains the password as typed, so it is stored only in protected
        // form.
        Assert.DoesNotContain("AutoPass123", string.Concat(
            Directory.GetFiles(host.Paths.ConfigurationDirectory).Select(File.ReadAllText)));

        // The page sends its own fields only; the stored password stays.
        Assert.True((await backup.SaveSettingsAsync(
            new BackupSettings { AutoDaily = true, AutoFolder = folder, KeepCount = 5 }, null)).Success);
        // Saving with a null password keeps the stored ProtectedAutoPassword.
        Assert.Equal(saved.ProtectedAutoPassword, (await backup.GetSettingsAsync()).ProtectedAutoPassword);
    }

    [Fact]
    public async Task AutoBackup_RunsWhenDue_OncePerDay_AndKeepsTheConfiguredNumber()
    {
        using var host = new TestHost();
        await host.SignInAdminAsync();
        var backup = host.Get<IBackupService>();
        var folder = Path.Combine(host.Paths.Root, "..", "auto");
        // Before the daily setting is on, nothing is due and the call returns null.
        Assert.Null(await backup.RunAutoBackupIfDueAsync());

        Directory.CreateDirectory(folder);
        // Three older files follow the auto-backup naming, and a fourth one does not.
        foreach (var day in new[] { "20200101", "20200102", "20200103" })
            File.WriteAllText(Path.Combine(folder, $"BRINOMEX-auto-{day}-000000.zip"), "");
        File.WriteAllText(Path.Combine(folder, "other-20200101.zip"), "");
        await backup.SaveSettingsAsync(
            new BackupSettings { AutoDaily = true, AutoFolder = folder, KeepCount = 2 }, "AutoPass123");

        var first = await backup.RunAutoBackupIfDueAsync();

        Assert.NotNull(first);
        Assert.True(first.Success, first.ErrorText);
        Assert.StartsWith("BRINOMEX-auto-", Path.GetFileName(first.Value));
        // Automatic backups are encrypted with the stored auto password.
        Assert.True(backup.IsEncrypted(first.Value!));
        var left = Directory.GetFiles(folder).Select(Path.GetFileName).Order().ToList();
        // With KeepCount 2, the new backup and the newest older auto file remain. The two oldest
        // are deleted, and the file outside the naming pattern is untouched.
        Assert.Equal(["BRINOMEX-auto-20200103-000000.zip", Path.GetFileName(first.Value), "other-20200101.zip"], left);
        // A second run on the same day is not due and returns null.
        Assert.Null(await backup.RunAutoBackupIfDueAsync());
    }

    [Fact]
    public async Task AutoBackup_WritesNothing_OnceTheTrialHasEnded()
    {
        using var host = new TestHost();
        await host.SignInAdminAsync();
        var backup = host.Get<IBackupService>();
        var folder = Directory.CreateDirectory(Path.Combine(host.Paths.Root, "..", "auto")).FullName;
        Assert.True((await backup.SaveSettingsAsync(
            new BackupSettings { AutoDaily = true, AutoFolder = folder }, "AutoPass123")).Success);
        var today = DateOnly.FromDateTime(DateTime.Now);
        // Evidence spanning the last thirty days makes the license refuse writes.
        Assert.False(host.License.Refresh(new DataEvidence(today.AddDays(-30), today)).CanWrite);

        // With writes refused, the run returns null and creates no file.
        Assert.Null(await backup.RunAutoBackupIfDueAsync());
        Assert.Empty(Directory.GetFiles(folder));
    }

    [Fact]
    public async Task AutoBackup_UnreadablePassword_IsRecordedAndTheAdministratorsTold()
    {
        using var host = new TestHost();
        await host.SignInAdminAsync();
        var backup = host.Get<IBackupService>();
        // Written straight through the settings store, bypassing SaveSettingsAsync, so
        // ProtectedAutoPassword holds a value the service never protected.
        await host.Get<ISettingsStore>().SaveAsync("BackupSettings", new BackupSettings
        {
            AutoDaily = true,
            AutoFolder = Path.Combine(host.Paths.Root, "..", "auto"),
            ProtectedAutoPassword = "bm12NPZke5UdG0ZrJX==",
        });

        var result = await backup.RunAutoBackupIfDueAsync();

        // The run fails with Err_AutoPasswordUnreadable rather than skipping silently.
        Assert.Equal("Err_AutoPasswordUnreadable", result?.ErrorText);
        // The error is also kept in the settings as LastAutoError.
        Assert.Equal("Err_AutoPasswordUnreadable", (await backup.GetSettingsAsync()).LastAutoError);
        Assert.Contains(await host.Get<INotificationService>().GetForCurrentUserAsync(),
            n => n.Title == "Notif_AutoBackupFailedTitle");
        // The next try waits an hour.
        Assert.Null(await backup.RunAutoBackupIfDueAsync());
    }
}
