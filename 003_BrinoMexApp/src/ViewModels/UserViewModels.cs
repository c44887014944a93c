/*
 * Three form view models gather input, run each action through the base class's RunAsync, test
 * each service result with Check, and announce the outcome by raising an event, leaving navigation
 * to the subscriber. Setup checks its fields locally, creates the administrator, signs that
 * account in and then saves the office names, stopping at the first result that fails Check. Login
 * passes the signed-in user out through LoggedIn, and the password form reports true or false
 * through Completed. A small record supplies selection-list rows that display their text.
 */
using BrinoMex.App.Services;
using BrinoMex.Core.Common;
using BrinoMex.Core.Office;
using BrinoMex.Core.Security;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BrinoMex.App.ViewModels;

/// <summary>First-run setup: office identity plus the first administrator account.</summary>
public sealed partial class SetupViewModel : ViewModelBase
{
    private readonly IAuthenticationService _auth;
    private readonly IOfficeProfileService _office;

    public SetupViewModel(UiContext ui, IAuthenticationService auth, IOfficeProfileService office,
        LanguageSwitcher language, BrandingViewModel branding) : base(ui)
    {
        _auth = auth;
        _office = office;
        Branding = branding;
        Language = language;
    }

    public BrandingViewModel Branding { get; }
    public LanguageSwitcher Language { get; }

    [ObservableProperty] private string _officeNameAr = "";
    [ObservableProperty] private string _officeNameEn = "";
    [ObservableProperty] private string _fullName = "";
    [ObservableProperty] private string _username = "";
    [ObservableProperty] private string _password = "";
    [ObservableProperty] private string _confirmPassword = "";

    [RelayCommand]
    private Task CreateAsync() => RunAsync(async () =>
    {
        // Only the Arabic office name is required; the English name may stay empty.
        if (string.IsNullOrWhiteSpace(OfficeNameAr))
        {
            ErrorMessage = T("Err_OfficeNameArRequired"); return;
        }
        // This is a plain string comparison, so two empty fields pass it.
        if (Password != ConfirmPassword)
        {
            ErrorMessage = T("Err_PasswordMismatch"); return;
        }
        // If a later step fails, the administrator already exists and Completed is not raised, so
        // pressing Create again calls this method a second time.
        var created = await _auth.CreateInitialAdministratorAsync(Username, FullName, Password);
        if (!Check(created)) return;

        var login = await _auth.LoginAsync(Username, Password);
        if (!Check(login)) return;

        // The office profile is saved only after sign-in succeeds, so a failed login leaves no
        // office names stored.
        var saved = await _office.SaveAsync(new OfficeProfile { NameAr = OfficeNameAr, NameEn = OfficeNameEn });
        if (!Check(saved)) return;

        // Passwords are cleared only after all three steps succeed; on any earlier return they
        // stay filled in so the user can retry.
        Password = ConfirmPassword = "";
        Completed?.Invoke(this, login.Value);
    });

    [RelayCommand]
    private Task ToggleLanguageAsync() => RunAsync(Language.ToggleAsync);

    /// <summary>Raised with the signed-in user after a successful creation.</summary>
    public event EventHandler<CurrentUserInfo>? Completed;
}

/// <summary>The sign-in form.</summary>
public sealed partial class LoginViewModel : ViewModelBase
{
    private readonly IAuthenticationService _auth;

    public LoginViewModel(UiContext ui, IAuthenticationService auth, LanguageSwitcher language,
        BrandingViewModel branding) : base(ui)
    {
        _auth = auth;
        Branding = branding;
        Language = language;
    }

    public BrandingViewModel Branding { get; }
    public LanguageSwitcher Language { get; }

    [ObservableProperty] private string _username = "";
    [ObservableProperty] private string _password = "";

    [RelayCommand]
    private Task LoginAsync() => RunAsync(async () =>
    {
        var result = await _auth.LoginAsync(Username, Password);
        // The password is wiped before the result is checked, so a failed attempt also clears it.
        Password = "";
        if (!Check(result)) return;
        LoggedIn?.Invoke(this, result.Value);
    });

    [RelayCommand]
    private Task ToggleLanguageAsync() => RunAsync(Language.ToggleAsync);

    /// <summary>Raised with the signed-in user.</summary>
    public event EventHandler<CurrentUserInfo>? LoggedIn;
}

/// <summary>Change-password form, used voluntarily and forced on first login.</summary>
public sealed partial class ChangePasswordViewModel : ViewModelBase
{
    private readonly IAuthenticationService _auth;

    public ChangePasswordViewModel(UiContext ui, IAuthenticationService auth, BrandingViewModel branding) : base(ui)
    {
        _auth = auth;
        Branding = branding;
    }

    public BrandingViewModel Branding { get; }
    /// <summary>
    /// Nothing in this class reads or changes this flag; whoever opens the form sets it.
    /// </summary>
    [ObservableProperty] private bool _isForced;

    [ObservableProperty] private string _currentPassword = "";
    [ObservableProperty] private string _newPassword = "";
    [ObservableProperty] private string _confirmPassword = "";

    [RelayCommand]
    private Task SaveAsync() => RunAsync(async () =>
    {
        // The mismatch check runs before the service call, so it never contacts the authentication
        // service.
        if (NewPassword != ConfirmPassword)
        {
            ErrorMessage = T("Err_PasswordMismatch"); return;
        }
        var result = await _auth.ChangePasswordAsync(CurrentPassword, NewPassword);
        if (!Check(result)) return;

        // Fields are cleared before the success dialog and the Completed event.
        CurrentPassword = NewPassword = ConfirmPassword = "";
        Dialogs.Success(T("ChangePassword_Title"), T("ChangePassword_Done"));
        Completed?.Invoke(this, true);
    });

    /// <summary>
    /// Cancel raises Completed with false and leaves the typed fields as they are.
    /// </summary>
    [RelayCommand]
    private void Cancel() => Completed?.Invoke(this, false);

    /// <summary>Raised true on success, false when the user cancels.</summary>
    public event EventHandler<bool>? Completed;
}

/// <summary>A lookup row shown by its text.</summary>
public sealed record FieldOption(Guid Id, string Text)
{
    /// <summary>
    /// Returning Text makes a control that shows items through ToString display the text;
    /// FieldOption(id, "Civil") shows "Civil".
    /// </summary>
    public override string ToString() => Text;
}
