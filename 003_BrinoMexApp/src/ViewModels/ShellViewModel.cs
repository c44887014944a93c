/*
 * Chooses which screen view model is current: setup when no user exists yet, otherwise login. Both
 * lead to AfterLogin, which may insert a forced password change before the main screen. Logging
 * out returns to login.
 */
using BrinoMex.App.Services;
using BrinoMex.Core.Security;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.DependencyInjection;

namespace BrinoMex.App.ViewModels;

/// <summary>المنسق: يبدّل المحتوى بين الإعداد والدخول والتطبيق.</summary>
public sealed partial class ShellViewModel : ObservableObject
{
    private readonly IServiceProvider _services;
    private readonly IAuthenticationService _auth;

    [ObservableProperty] private object? _current;

    public BrandingViewModel Branding { get; }

    public ShellViewModel(IServiceProvider services, IAuthenticationService auth, BrandingViewModel branding)
    {
        _services = services;
        _auth = auth;
        Branding = branding;
    }

    public async Task StartAsync()
    {
        // With no users at all, first-time setup is shown instead of login.
        if (await _auth.HasAnyUserAsync())
            ShowLogin();
        else
            ShowSetup();
    }

    public void ShowSetup()
    {
        var vm = _services.GetRequiredService<SetupViewModel>();
        vm.Completed += (_, user) => AfterLogin(user);
        Current = vm;
    }

    public void ShowLogin()
    {
        // Disposes the outgoing screen if it is disposable, for example the main screen on logout.
        DisposeCurrent();
        var vm = _services.GetRequiredService<LoginViewModel>();
        vm.LoggedIn += (_, user) => AfterLogin(user);
        Current = vm;
    }

    private void AfterLogin(CurrentUserInfo user)
    {
        // A user who must change their password reaches the main screen only after the change
        // succeeds; cancelling or failing logs them out.
        if (user.User.MustChangePassword)
        {
            var vm = _services.GetRequiredService<ChangePasswordViewModel>();
            vm.IsForced = true;
            vm.Completed += (_, ok) =>
            {
                if (ok) ShowMain();
                else _ = LogoutAsync();
            };
            Current = vm;
            return;
        }
        ShowMain();
    }

    private void ShowMain()
    {
        var main = _services.GetRequiredService<MainViewModel>();
        main.LogoutRequested += async (_, _) => await LogoutAsync();
        Current = main;
        // Current is set before InitializeAsync is called, and the call is not awaited, so
        // ShowMain returns before initialization finishes.
        main.InitializeAsync();
    }

    private async Task LogoutAsync()
    {
        await _auth.LogoutAsync();
        ShowLogin();
    }

    private void DisposeCurrent()
    {
        if (Current is IDisposable d) d.Dispose();
    }
}
