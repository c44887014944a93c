/*
 * The container as the program joins it, first-run setup, sign-in with its lockout, password
 * changes, sign-out, and sign-in and sign-out still working while the licence allows no writes.
 */
using System.Reflection;
using BrinoMex.Core.Abstractions;
using BrinoMex.Core.Audit;
using BrinoMex.Core.Configuration;
using BrinoMex.Core.Licensing;
using BrinoMex.Core.Security;
using BrinoMex.Infrastructure;
using BrinoMex.Tests.Support;
using Microsoft.Extensions.DependencyInjection;

namespace BrinoMex.Tests.Infrastructure;

public class SignInTests
{
    [Fact]
    public async Task Container_ResolvesEveryService_AndConfigurationInitializes()
    {
        using var host = new TestHost();
        // A fresh collection is built only to list the registered service types. Open generic
        // definitions cannot be resolved as they stand, so they are skipped here.
        var registered = new ServiceCollection().AddBrinoMexCore(host.Paths, host.License)
            .Select(d => d.ServiceType).Where(t => !t.IsGenericTypeDefinition);
        foreach (var type in registered)
            Assert.NotNull(host.Provider.GetRequiredService(type));
        // Repositories are checked instead by closing IRepository<> over each entity type marked
        // with CollectionAttribute.
        foreach (var entity in typeof(BrinoMex.Core.Common.IEntity).Assembly.GetTypes().Where(t => t.GetCustomAttribute<BrinoMex.Core.Common.CollectionAttribute>() is not null))
            Assert.NotNull(host.Provider.GetRequiredService(typeof(IRepository<>).MakeGenericType(entity)));

        // Initialization runs after every service resolves. Afterwards the document-types lookup
        // has items and the Lookups configuration folder holds files.
        await host.InitializeAsync();
        Assert.NotEmpty(await host.Get<ILookupService>().GetItemsAsync(LookupKeys.DocumentTypes));
        Assert.NotEmpty(Directory.GetFiles(Path.Combine(host.Paths.ConfigurationDirectory, "Lookups")));
    }

    [Fact]
    public async Task FirstRunSetup_CreatesAdministrator_AndSignsIn_Once()
    {
        using var host = new TestHost();
        var auth = host.Get<IAuthenticationService>();
        // A fresh host has no users, which is the condition for first-run setup.
        Assert.False(await auth.HasAnyUserAsync());

        await host.SignInAdminAsync();

        var current = host.Get<IUserSession>().Current!;
        Assert.Equal(TestHost.AdminUser, current.User.Username);
        Assert.True(current.Role.IsAdministrator);
        Assert.True(host.Get<IAuthorizationService>().IsAdministrator);
        // Once a user exists, creating another initial administrator is refused.
        Assert.False((await auth.CreateInitialAdministratorAsync("second", "Second", "Second123")).Success);
    }

    [Fact]
    public async Task WrongPassword_Refused_AndFiveLockTheAccount()
    {
        using var host = new TestHost();
        await host.SignInAdminAsync();
        var auth = host.Get<IAuthenticationService>();
        await auth.LogoutAsync();

        // A wrong password and an unknown user name give the same single error code.
        Assert.Equal(["Err_InvalidCredentials"], (await auth.LoginAsync(TestHost.AdminUser, "Wrong1234")).Errors);
        Assert.Equal(["Err_InvalidCredentials"], (await auth.LoginAsync("nobody", TestHost.AdminPassword)).Errors);
        // One earlier wrong attempt plus these four makes five failures for the administrator. The
        // attempt as "nobody" is a different user name.
        for (var i = 0; i < 4; i++)
            await auth.LoginAsync(TestHost.AdminUser, "Wrong1234");

        // After five failures even the correct password is refused with a message starting with
        // the lockout code, and no session is set.
        var locked = await auth.LoginAsync(TestHost.AdminUser, TestHost.AdminPassword);
        Assert.StartsWith("Err_AccountLocked", locked.ErrorText);
        Assert.Null(host.Get<IUserSession>().Current);
        var stored = (await host.Get<IRepository<User>>().GetAllAsync()).Single();
        // The stored user carries a lockout time in the future.
        Assert.True(stored.LockoutUntil > DateTime.Now);
        // Verifying against an empty hash, or one whose parts cannot be parsed, returns false
        // rather than throwing.
        Assert.False(host.Get<IPasswordHasher>().Verify(TestHost.AdminPassword, ""));
        Assert.False(host.Get<IPasswordHasher>().Verify(TestHost.AdminPassword, "PBKDF2-SHA512$x$y"));
    }

    [Fact]
    public async Task PasswordChange_ForcedAfterReset_AndVoluntary()
    {
        using var host = new TestHost();
        await host.SignInAdminAsync();
        var auth = host.Get<IAuthenticationService>();
        var session = host.Get<IUserSession>();
        var id = session.Current!.User.Id;

        // A reset with mustChange lets the user sign in with the new password but flags the
        // session's user as needing a change.
        Assert.True((await host.Get<IUserService>().ResetPasswordAsync(id, "Reset1234", mustChange: true)).Success);
        await auth.LogoutAsync();
        Assert.True((await auth.LoginAsync(TestHost.AdminUser, "Reset1234")).Success);
        Assert.True(session.Current!.User.MustChangePassword);

        // Checked in order: a wrong current password is refused, and reusing the current password
        // is refused. A valid change clears the flag on the session's user.
        Assert.Equal(["Err_CurrentPasswordWrong"], (await auth.ChangePasswordAsync("Wrong1234", "Fresh1234")).Errors);
        Assert.Equal(["Err_PasswordSame"], (await auth.ChangePasswordAsync("Reset1234", "Reset1234")).Errors);
        Assert.True((await auth.ChangePasswordAsync("Reset1234", "Fresh1234")).Success);
        Assert.False(session.Current!.User.MustChangePassword);

        // A voluntary change works the same way. Afterwards only the newest password signs in.
        Assert.True((await auth.ChangePasswordAsync("Fresh1234", "Other1234")).Success);
        await auth.LogoutAsync();
        Assert.False((await auth.LoginAsync(TestHost.AdminUser, "Fresh1234")).Success);
        Assert.True((await auth.LoginAsync(TestHost.AdminUser, "Other1234")).Success);
    }

    [Fact]
    public async Task SignOut_ClearsSession_AndIsAudited()
    {
        using var host = new TestHost();
        await host.SignInAdminAsync();

        await host.Get<IAuthenticationService>().LogoutAsync();

        Assert.Null(host.Get<IUserSession>().Current);
        var actions = (await host.Get<IRepository<AuditEntry>>().GetAllAsync()).Select(e => e.Action).ToList();
        // Update entries are left out of the comparison. The remaining actions must appear in
        // exactly this order.
        Assert.Equal(["Create", "Login", "Logout"], actions.Where(a => a != "Update"));
    }
}
