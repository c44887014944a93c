/*
 * The users-and-roles jobs through the services as AddBrinoMexCore joins them: accounts created
 * and edited with their rules, password resets with a forced change, and roles whose permissions
 * then decide what IAuthorizationService allows.
 */
using BrinoMex.Core.Abstractions;
using BrinoMex.Core.Security;
using BrinoMex.Tests.Support;

namespace BrinoMex.Tests.Admin;

public class UsersTests
{
    /// <summary>
    /// Eight characters mixing letters and digits, which passes both the length and the complexity
    /// checks these tests meet.
    /// </summary>
    private const string Password = "Staff1234";

    /// <summary>Creates an active user with the given role through the user service.</summary>
    private static async Task<User> AddUserAsync(TestHost host, string username, Guid roleId)
    {
        var created = await host.Get<IUserService>().CreateUserAsync(new User { Username = username, FullName = username, RoleId = roleId }, Password);
        // ErrorText is the assertion message, so a failed creation shows why it failed.
        Assert.True(created.Success, created.ErrorText);
        return created.Value;
    }

    /// <summary>
    /// Finds a seeded role by its English name; Single throws if the role is missing or appears
    /// twice.
    /// </summary>
    private static async Task<Role> RoleAsync(TestHost host, string nameEn)
        => (await host.Get<IUserService>().GetRolesAsync()).Single(r => r.NameEn == nameEn);

    [Fact]
    public async Task User_CreatedAndEdited_UsernameAndRoleChecked()
    {
        using var host = new TestHost();
        await host.SignInAdminAsync();
        var users = host.Get<IUserService>();
        var lawyer = await RoleAsync(host, "Lawyer");

        // Four faults in one request: a blank name, "ADMIN" clashing with the existing admin
        // account (case ignored), an unknown role and a five-character password. All four are
        // reported together, in this order.
        var refused = await users.CreateUserAsync(new User { Username = "ADMIN", FullName = " ", RoleId = Guid.NewGuid() }, "short");
        Assert.Equal(["Err_FullNameRequired", "Err_UsernameTaken", "Err_RoleRequired", "Err_PasswordLength 8"], refused.Errors);
        // The space makes the username fail the format rule, even though every other field is
        // valid.
        Assert.Equal(["Err_UsernameFormat"], (await users.CreateUserAsync(new User { Username = "a b", FullName = "x", RoleId = lawyer.Id }, Password)).Errors);
        var user = await AddUserAsync(host, "sara", lawyer.Id);
        // The stored hash must verify against the plain password given at creation.
        Assert.True(host.Get<IPasswordHasher>().Verify(Password, user.PasswordHash));

        // The username is padded with spaces, no password is supplied, and IsActive false disables
        // the account.
        var edit = new User { Id = user.Id, Username = " sara.k ", FullName = "Sara K", Email = "s@law.kw", RoleId = lawyer.Id, IsActive = false };
        Assert.True((await users.UpdateUserAsync(edit)).Success);
        var stored = await host.Get<IRepository<User>>().GetByIdAsync(user.Id);
        // The username is stored trimmed, and PasswordHash is unchanged even though the edit
        // carried none.
        Assert.Equal(("sara.k", "Sara K", false, user.PasswordHash), (stored!.Username, stored.FullName, stored.IsActive, stored.PasswordHash));
        // "Admin" clashes with the administrator's username regardless of case, even on update.
        Assert.Equal(["Err_UsernameTaken"], (await users.UpdateUserAsync(new User { Id = user.Id, Username = "Admin", FullName = "x", RoleId = lawyer.Id })).Errors);
        // A disabled account with the correct password is refused as disabled, not as a wrong
        // password.
        Assert.Equal(["Err_UserDisabled"], (await host.Get<IAuthenticationService>().LoginAsync("sara.k", Password)).Errors);
    }

    [Fact]
    public async Task LastAdministrator_AndSelf_CannotBeDisabledOrDemoted()
    {
        using var host = new TestHost();
        await host.SignInAdminAsync();
        var users = host.Get<IUserService>();
        var me = host.Get<IUserSession>().Current!.User;
        var admin = await RoleAsync(host, "Administrator");
        var lawyer = await RoleAsync(host, "Lawyer");

        // The signed-in user may not disable their own account.
        Assert.Equal(["Err_CannotDisableSelf"], (await users.UpdateUserAsync(new User { Id = me.Id, Username = me.Username, FullName = me.FullName, RoleId = admin.Id, IsActive = false })).Errors);
        // Demoting the only Administrator is refused.
        Assert.Equal(["Err_LastAdministrator"], (await users.UpdateUserAsync(new User { Id = me.Id, Username = me.Username, FullName = me.FullName, RoleId = lawyer.Id })).Errors);

        // Once a second administrator exists, the same demotion succeeds.
        var second = await AddUserAsync(host, "deputy", admin.Id);
        Assert.True((await users.UpdateUserAsync(new User { Id = me.Id, Username = me.Username, FullName = me.FullName, RoleId = lawyer.Id })).Success);
        // After that demotion the deputy is the last administrator, so disabling that account is
        // refused.
        Assert.Equal(["Err_LastAdministrator"], (await users.UpdateUserAsync(new User { Id = second.Id, Username = "deputy", FullName = "deputy", RoleId = admin.Id, IsActive = false })).Errors);
        Assert.Equal(["Err_NotFound"], (await users.UpdateUserAsync(new User { Id = Guid.NewGuid(), Username = "ghost", FullName = "g", RoleId = admin.Id })).Errors);
    }

    [Fact]
    public async Task PasswordReset_ClearsLockout_AndForcesChange()
    {
        using var host = new TestHost();
        await host.SignInAdminAsync();
        var users = host.Get<IUserService>();
        var auth = host.Get<IAuthenticationService>();
        var user = await AddUserAsync(host, "omar", (await RoleAsync(host, "Secretary")).Id);
        await auth.LogoutAsync();
        // Five wrong passwords in a row, the lockout the test name refers to.
        for (var i = 0; i < 5; i++)
            await auth.LoginAsync("omar", "Wrong1234");
        // Signing back in as the administrator is needed because the resets below need that role.
        await auth.LoginAsync(TestHost.AdminUser, TestHost.AdminPassword);

        // A letters-only password fails complexity even though it is long enough.
        Assert.Equal(["Err_PasswordComplexity"], (await users.ResetPasswordAsync(user.Id, "onlyletters", true)).Errors);
        Assert.Equal(["Err_NotFound"], (await users.ResetPasswordAsync(Guid.NewGuid(), "Reset1234", true)).Errors);
        Assert.True((await users.ResetPasswordAsync(user.Id, "Reset1234", mustChange: true)).Success);

        await auth.LogoutAsync();
        // This login succeeds despite the five failures, which shows the reset cleared the
        // lockout.
        var login = await auth.LoginAsync("omar", "Reset1234");
        Assert.True(login.Success, login.ErrorText);
        // The mustChange: true flag from the reset is carried onto the signed-in user.
        Assert.True(login.Value.User.MustChangePassword);
        // Changing one's own password clears the flag, as the stored record then shows.
        Assert.True((await auth.ChangePasswordAsync("Reset1234", "Mine12345")).Success);
        Assert.False((await host.Get<IRepository<User>>().GetByIdAsync(user.Id))!.MustChangePassword);
    }

    [Fact]
    public async Task Role_SavedWithPermissions_TakesEffect_DeletedOnlyWhenUnused()
    {
        using var host = new TestHost();
        await host.SignInAdminAsync();
        var users = host.Get<IUserService>();
        var auth = host.Get<IAuthenticationService>();
        var authz = host.Get<IAuthorizationService>();

        // The name is padded, "clients.view" appears twice and "nothing.view" is unknown. The
        // saved role keeps the valid codes once each, in their first order.
        var role = (await users.SaveRoleAsync(new Role { NameAr = " مراجع ", Permissions = ["clients.view", "clients.view", "audit.view", "nothing.view", "settings.manage"] })).Value;
        Assert.Equal(["clients.view", "audit.view", "settings.manage"], role.Permissions);
        // The first name was stored trimmed, so the same name without spaces clashes.
        Assert.Equal(["Err_DuplicateName"], (await users.SaveRoleAsync(new Role { NameAr = "مراجع" })).Errors);
        var admin = await RoleAsync(host, "Administrator");
        // The Administrator role can be neither edited nor deleted.
        Assert.Equal(["Err_AdminRoleLocked"], (await users.SaveRoleAsync(new Role { Id = admin.Id, NameAr = admin.NameAr })).Errors);
        Assert.Equal(["Err_AdminRoleLocked"], (await users.DeleteRoleAsync(admin.Id)).Errors);

        await AddUserAsync(host, "reviewer", role.Id);
        // Deletion is refused while one user holds the role, and the count is appended to the
        // code.
        Assert.Equal(["Err_RoleInUse 1"], (await users.DeleteRoleAsync(role.Id)).Errors);
        await auth.LogoutAsync();
        Assert.True((await auth.LoginAsync("reviewer", Password)).Success);
        Assert.False(authz.IsAdministrator);
        // Can(module, action) answers for the "module.action" code, while Has takes the whole
        // code.
        Assert.True(authz.Can("clients", "view"));
        Assert.False(authz.Can("clients", "edit"));
        Assert.True(authz.Has("settings.manage"));

        role.Permissions = ["clients.edit"];
        // The role is saved while the reviewer is still signed in, and the new rights apply
        // without a fresh login. The list is replaced, not merged, so view is gone.
        Assert.True((await users.SaveRoleAsync(role)).Success);
        Assert.True(authz.Can("clients", "edit"));
        Assert.False(authz.Can("clients", "view"));

        await auth.LogoutAsync();
        await auth.LoginAsync(TestHost.AdminUser, TestHost.AdminPassword);
        var spare = (await users.SaveRoleAsync(new Role { NameAr = "مؤقت" })).Value;
        // A role no user holds deletes successfully and leaves the role list.
        Assert.True((await users.DeleteRoleAsync(spare.Id)).Success);
        Assert.DoesNotContain(await users.GetRolesAsync(), r => r.Id == spare.Id);
    }
}
