/*
 * Drives the backup page: LoadAsync copies the service's backup state and settings into observable
 * properties, and each command calls the service and then reloads. A manual backup asks for a
 * password, writes a zip or an encrypted file depending on whether one was given, and refreshes
 * the page. Restore checks the administrator role, opens and inspects the file, asks for the
 * administrator password, and restarts the app on success. Automatic-backup settings stay in these
 * properties until SaveSettingsAsync sends them, together with any pending new password.
 */
using System.Windows;
using BrinoMex.App.Views.Dialogs;
using BrinoMex.Core.Backup;
using BrinoMex.Core.Security;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BrinoMex.App.ViewModels;

/// <summary>النسخ الاحتياطي والاستعادة — للمدير.</summary>
public sealed partial class BackupViewModel : ViewModelBase, IPageViewModel
{
    private readonly IBackupService _backup;
    private readonly Core.Abstractions.IAppPaths _paths;
    private readonly IUserSession _session;

    /// <summary>
    /// LastBackup is never null: it starts empty and LoadAsync sets it to a formatted time or the
    /// no-backup label.
    /// </summary>
    [ObservableProperty] private string _lastBackup;
    [ObservableProperty] private string? _lastBackupFile;
    [ObservableProperty] private bool _isOverdue;
    [ObservableProperty] private bool _requireEncryption;
    [ObservableProperty] private bool _autoDaily;
    [ObservableProperty] private string? _autoFolder;
    [ObservableProperty] private int _keepCount;
    [ObservableProperty] private bool _hasAutoPassword;
    /// <summary>
    /// Holds a password chosen in SetAutoPassword that has not been saved yet; LoadAsync resets it
    /// to null.
    /// </summary>
    [ObservableProperty] private string? _newAutoPassword;
    [ObservableProperty] private string? _lastAutoBackup;
    [ObservableProperty] private string? _lastAutoError;

    public BackupViewModel(UiContext ui, IBackupService backup, Core.Abstractions.IAppPaths paths, IUserSession session) : base(ui)
    {
        _backup = backup;
        _paths = paths;
        _session = session;
        // Defaults until LoadAsync runs: no last-backup text, encryption required, and seven
        // backups kept.
        _lastBackup = "";
        _requireEncryption = true;
        _keepCount = 7;
    }

    public string Title => T("Nav_Backup");

    /// <summary>مجلد بيانات البرنامج.</summary>
    public string DataFolder => _paths.Root;

    /// <summary>مجلد الحفظ المقترح للنسخ.</summary>
    public string BackupFolder => _backup.DefaultBackupFolder;

    /// <summary>هل المستخدم الحالي مدير — الاستعادة للمدير فقط.</summary>
    public bool IsAdministrator => _session.Current?.Role.IsAdministrator == true;

    public Task LoadAsync() => RunAsync(async () =>
    {
        var state = await _backup.GetStateAsync();
        LastBackup = state.LastBackupAt?.ToString("dd/MM/yyyy HH:mm") ?? T("Card_NoBackup");
        LastBackupFile = state.LastBackupFile;
        // Overdue means there is no backup at all, or the last one is more than seven whole days
        // old; a backup 7.5 days ago counts as overdue, one exactly 7.0 days ago does not.
        IsOverdue = state.LastBackupAt is null || (DateTime.Now - state.LastBackupAt.Value).TotalDays > 7;

        var s = await _backup.GetSettingsAsync();
        RequireEncryption = s.RequireEncryption;
        AutoDaily = s.AutoDaily;
        AutoFolder = s.AutoFolder;
        KeepCount = s.KeepCount;
        HasAutoPassword = s.HasAutoPassword;
        // Cleared after every load, so a password that was already saved is not sent again on the
        // next save.
        NewAutoPassword = null;
        LastAutoBackup = s.LastAutoBackupAt?.ToString("dd/MM/yyyy HH:mm");
        LastAutoError = s.LastAutoError;
    });

    /// <summary>قاعدة كلمة المرور الجديدة — مشتركة بين إنشاء نسخة يدوية وتعيين كلمة المرور التلقائية.</summary>
    private string? ValidateNewPassword(string[] values)
    {
        // An empty first value passes this check, which lets an optional password stay blank;
        // "abc" fails here on length before the two values are compared.
        if (values[0].Length is > 0 and < IBackupService.MinPasswordLength) return Text.Format("Err_PasswordLength", IBackupService.MinPasswordLength);
        if (values[0] != values[1]) return T("Err_PasswordMismatch");
        return null;
    }

    /// <summary>يسأل عن كلمة مرور التشفير، وتكون إلزامية حين يشترط الإعداد التشفير.</summary>
    [RelayCommand]
    private Task CreateAsync() => RunAsync(async () =>
    {
        // Settings are read fresh here rather than from the bound RequireEncryption, so an unsaved
        // checkbox change does not decide whether a password is required.
        var settings = await _backup.GetSettingsAsync();
        var values = Dialogs.Prompt(
            T("Backup_Create"),
            T(settings.RequireEncryption ? "Backup_PasswordPrompt" : "Backup_PasswordOptional"),
            [
                new PromptField(T("Backup_Password"), PromptFieldKind.Password, settings.RequireEncryption),
                new PromptField(T("Common_ConfirmPassword"), PromptFieldKind.Password, settings.RequireEncryption)
            ],
            T("Common_Continue"),
            ValidateNewPassword);
        if (values is null) return;

        // An empty password becomes null, which gives a plain zip; any other value gives the
        // encrypted extension and file filter.
        var password = values[0].Length == 0 ? null : values[0];
        var extension = password is null ? "zip" : "aglexbak";
        var filter = T(password is null ? "Backup_FileFilterZip" : "Backup_FileFilterEnc");
        // The suggested name has a timestamp down to the minute and opens in the default backup
        // folder.
        var file = Dialogs.PickSaveFile(filter, $"BRINOMEX-backup-{DateTime.Now:yyyyMMdd-HHmm}.{extension}", BackupFolder);
        if (file is null) return;

        var result = await _backup.CreateBackupAsync(file, password);
        if (!Check(result)) return;
        Dialogs.Success(T("Backup_Title"), Text.Format("Backup_Created", result.Value));
        // Reloads so the last-backup time, file and overdue flag show the new backup.
        await LoadAsync();
    });

    /// <summary>الاستعادة تستبدل البيانات القائمة بما في النسخة، ولذا تطلب كلمة مرور المدير قبل التنفيذ.</summary>
    [RelayCommand]
    private Task RestoreAsync() => RunAsync(async () =>
    {
        // The role is checked again inside the command, so restore is refused even if the command
        // is run by a non-administrator.
        if (!IsAdministrator)
        {
            ErrorMessage = T("Err_RestoreAdminOnly");
            return;
        }
        var file = Dialogs.PickOpenFile(T("Backup_FileFilterAny"), BackupFolder);
        if (file is null) return;

        string? password = null;
        // A password is asked for only when the file is encrypted; a plain file is inspected and
        // restored with a null password.
        if (_backup.IsEncrypted(file))
        {
            var pass = Dialogs.Prompt(T("Backup_RestoreTitle"), T("Backup_EnterPassword"),
                [new PromptField(T("Backup_Password"), PromptFieldKind.Password, true)]);
            if (pass is null) return;
            password = pass[0];
        }

        // Inspection runs before anything is replaced, so a bad file or wrong password stops here
        // and the manifest can be shown for confirmation.
        var inspected = await _backup.InspectAsync(file, password);
        if (!Check(inspected)) return;
        var manifest = inspected.Value;

        var confirm = Dialogs.Prompt(
            T("Backup_RestoreTitle"),
            Text.Format("Backup_RestoreConfirm", manifest.CreatedAt.ToString("dd/MM/yyyy HH:mm"),
                                                  manifest.CreatedBy, manifest.Version)
            + (_backup.IsEncrypted(file) ? "" : Environment.NewLine + Environment.NewLine + T("Backup_UnencryptedWarning")),
            [new PromptField(T("Backup_AdminPassword"), PromptFieldKind.Password, true)],
            T("Backup_RestoreButton"));
        if (confirm is null) return;

        // The backup password and the administrator's confirmation password are passed separately.
        var result = await _backup.RestoreAsync(file, password, confirm[0]);
        if (!Check(result)) return;
        Dialogs.Success(T("Backup_RestoreTitle"), Text.Format("Backup_RestoreDone", result.Value));
        // The restart happens only after Check accepts the restore result.
        App.Restart();
    });

    [RelayCommand]
    private void OpenBackupFolder() => Dialogs.OpenFolder(BackupFolder);

    [RelayCommand]
    private void BrowseAutoFolder()
    {
        var folder = Dialogs.PickFolder(AutoFolder);
        // Cancelling the picker leaves the current folder unchanged.
        if (folder is not null) AutoFolder = folder;
    }

    /// <summary>كلمة مرور النسخ التلقائية تُعيَّن مسبقاً لأنها لا تُطلب في لحظة النسخ كما في النسخة اليدوية.</summary>
    [RelayCommand]
    private void SetAutoPassword()
    {
        var values = Dialogs.Prompt(
            T("Backup_AutoPassword"), T("Backup_AutoPasswordHint"),
            [
                new PromptField(T("Backup_Password"), PromptFieldKind.Password, true),
                new PromptField(T("Common_ConfirmPassword"), PromptFieldKind.Password, true)
            ],
            T("Common_Ok"), ValidateNewPassword);
        if (values is null) return;

        // The password stays in memory until SaveSettingsAsync; HasAutoPassword changes at once so
        // the page shows that a password is set.
        NewAutoPassword = values[0];
        HasAutoPassword = true;
    }

    [RelayCommand]
    private Task SaveSettingsAsync() => RunAsync(async () =>
    {
        // NewAutoPassword is null unless SetAutoPassword has run since the last load.
        var result = await _backup.SaveSettingsAsync(
            new BackupSettings
            {
                RequireEncryption = RequireEncryption,
                AutoDaily = AutoDaily,
                AutoFolder = AutoFolder,
                KeepCount = KeepCount
            },
            NewAutoPassword);
        if (!Check(result)) return;
        SuccessMessage = T("Common_Saved");
        // Reloading shows the saved values and clears NewAutoPassword.
        await LoadAsync();
    });
}
