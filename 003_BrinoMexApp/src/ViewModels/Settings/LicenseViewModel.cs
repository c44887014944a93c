/*
 * Shows the licence state, copies the machine code, and activates a licence from pasted text or a
 * chosen file. Both activation paths end in ApplyAsync, which passes the text to
 * LicenseService.Activate. On success it redraws through Show, writes an audit entry and confirms
 * in a dialog. Show is the only place a LicenseState becomes bound properties, so loading and
 * activation always display it the same way.
 */
using System.IO;
using BrinoMex.Infrastructure.Licensing;
using BrinoMex.Core.Audit;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BrinoMex.App.ViewModels.Settings;

/// <summary>
/// What the seller needs to see, in one screen: the machine code (to copy or to read out over the
/// phone), the licence in force, and a place to paste the text it sent back. An expired licence
/// turns the application read-only; this is where the user comes to fix that.
/// </summary>
public sealed partial class LicenseViewModel : ViewModelBase, IPageViewModel
{
    private readonly LicenseService license;
    private readonly IAuditService audit;

    /// <summary>
    /// Opening a licence file refuses anything larger. A signature is well under a kilobyte; the
    /// cap exists so that a mistaken file selection never reaches the parser.
    /// </summary>
    private const long MaxLicenseFileBytes = 64 * 1024;

    public LicenseViewModel(UiContext ui, LicenseService license, IAuditService audit) : base(ui)
    {
        this.license = license;
        this.audit = audit;
    }

    public string Title => T("License_Title");

    public string MachineCode => license.ThisMachine;

    [ObservableProperty] private string statusText = "";

    [ObservableProperty] private string? keyProblemText;

    [ObservableProperty] private bool isReadOnly;

    [ObservableProperty] private bool hasLicense;

    [ObservableProperty] private string holder = "";

    [ObservableProperty] private string endsOn = "";

    [ObservableProperty] private string licenseId = "";

    [ObservableProperty] private string keyText = "";

    public Task LoadAsync()
    {
        // Refresh is called on every load instead of reusing an earlier state.
        Show(license.Refresh());
        return Task.CompletedTask;
    }

    private void Show(LicenseState state)
    {
        StatusText = LicenseText.Summary(Text, state);
        KeyProblemText = LicenseText.KeyProblem(Text, state);
        // Read-only follows CanWrite from the state, not the status name.
        IsReadOnly = !state.CanWrite;

        HasLicense = state.License is not null;
        Holder = state.License?.Holder ?? "";
        // With no licence, every licence field is empty. A lifetime licence shows the short
        // lifetime word, and any other licence shows its end date as day/month/year.
        EndsOn = state.License is null ? ""
            : state.License.IsLifetime ? T("License_LifetimeShort")
            : state.License.EndsOn.ToString("dd/MM/yyyy");
        LicenseId = state.License?.Id ?? "";
    }

    // ------------------------------------------------------------------ commands

    [RelayCommand]
    private void CopyMachineCode()
    {
        try
        {
            System.Windows.Clipboard.SetText(MachineCode);
            SuccessMessage = T("License_Copied");
        }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException
                                      or System.Runtime.InteropServices.ExternalException)
        {
            // Clipboard failures of these two kinds become an error message instead of escaping
            // the command.
            ErrorMessage = T("License_ErrClipboard");
        }
    }

    [RelayCommand]
    private Task ActivateAsync() => RunAsync(() => ApplyAsync(KeyText));

    [RelayCommand]
    private Task OpenFileAsync() => RunAsync(async () =>
    {
        var path = Dialogs.PickOpenFile(T("License_FileFilter"));
        // A null path means the dialog was cancelled, so nothing is shown.
        if (path is null)
            return;

        string text;
        try
        {
            // A licence file is single-digit kilobytes. Read it whole into the box and the size
            // check becomes pointless, so look at the length first.
            if (new FileInfo(path).Length > MaxLicenseFileBytes)
            {
                // The limit is 64 × 1024 = 65,536 bytes, so a file of 65,537 bytes is refused
                // before any of it is read.
                ErrorMessage = T("License_ErrFile");
                return;
            }
            text = await File.ReadAllTextAsync(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ErrorMessage = T("License_ErrFile");
            return;
        }
        // Text read from the file goes straight to ApplyAsync and never appears in the key box.
        await ApplyAsync(text);
    });

    private async Task ApplyAsync(string text)
    {
        // Clears any earlier success line so it cannot sit beside a new error.
        SuccessMessage = null;
        var result = license.Activate(text);

        if (!result.Success)
        {
            // The wrong-machine message shows the code inside the key next to this machine's code
            // so the two can be compared; a key with no code shows an empty string. Any error not
            // listed falls to the invalid-licence text.
            ErrorMessage = result.Error switch
            {
                ActivateError.Empty => T("License_ErrEmpty"),
                ActivateError.OtherProduct => T("License_ErrOtherProduct"),
                ActivateError.WrongMachine => Text.Format("License_ErrWrongMachine",
                    result.KeyMachineCode ?? "", MachineCode),
                ActivateError.SaveFailed => T("License_ErrSave"),
                _ => T("License_ErrInvalid"),
            };
            return;
        }

        // The box is cleared only after success, so a rejected key stays in place to be corrected.
        KeyText = "";
        Show(result.State!);

        // The audit entry records the new licence id and the resulting status.
        await audit.LogAsync("Update", "License",
            $"Licence activated: {result.State!.License?.Id} ({result.State.Status})");

        Dialogs.Success(T("License_Title"), T("License_Activated"));
    }

    [RelayCommand]
    private void ContactSeller() => LicenseText.OpenWhatsApp();
}
