/*
 * Sign-in and access contracts: authentication yields a CurrentUserInfo that the session holds,
 * and authorization answers permission and module-action checks. Users and roles are managed apart
 * from these, and a policy governs how sensitive values are presented.
 */
using BrinoMex.Core.Common;

namespace BrinoMex.Core.Security;

public interface IUserSession
{
    CurrentUserInfo? Current { get; }
    void Set(CurrentUserInfo? user);
    event EventHandler? Changed;
}

public interface IAuthorizationService
{
    bool IsAdministrator { get; }
    bool Has(string permission);
    bool Can(string moduleKey, string action);
}

public interface IAuthenticationService
{
    Task<bool> HasAnyUserAsync();
    /// <summary>
    /// Together with HasAnyUserAsync, this covers the first-run case where no account exists yet.
    /// The first account is created as an administrator with its own password.
    /// </summary>
    Task<OperationResult> CreateInitialAdministratorAsync(string username, string fullName, string password);
    Task<OperationResult<CurrentUserInfo>> LoginAsync(string username, string password);
    Task LogoutAsync();
    Task<OperationResult> ChangePasswordAsync(string currentPassword, string newPassword);
}

public interface IPasswordHasher
{
    string Hash(string password);
    bool Verify(string password, string hash);
}

public interface IUserService
{
    Task<IReadOnlyList<User>> GetUsersAsync();
    Task<IReadOnlyList<Role>> GetRolesAsync();
    Task<OperationResult<User>> CreateUserAsync(User user, string password);
    Task<OperationResult> UpdateUserAsync(User user);
    Task<OperationResult> ResetPasswordAsync(Guid userId, string newPassword, bool mustChange);
    Task<OperationResult<Role>> SaveRoleAsync(Role role);
    Task<OperationResult> DeleteRoleAsync(Guid roleId);
    Task EnsureDefaultRolesAsync();
}

