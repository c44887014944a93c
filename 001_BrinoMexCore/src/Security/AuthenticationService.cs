/*
 * Checks credentials against stored users and keeps the signed-in identity in the shared
 * IUserSession, which authorization and other readers consult. LoginAsync finds the user, refuses
 * during a lockout, verifies the hash, then checks the active flag and the role before it clears
 * the counters and sets the session. A wrong username or a wrong password both return the same
 * credentials message. CreateInitialAdministratorAsync works only while the user store is empty,
 * and it relies on IUserService to seed roles and create the account. LogoutAsync and
 * ChangePasswordAsync act on whoever the session currently holds.
 */
using BrinoMex.Core.Abstractions;
using BrinoMex.Core.Audit;
using BrinoMex.Core.Common;
using BrinoMex.Core.Licensing;
using BrinoMex.Core.Notifications;

namespace BrinoMex.Core.Security;

/// <summary>
/// Sign-in, sign-out and the first-run administrator bootstrap.
/// Fail-closed: a disabled user, an unknown role or a lockout denies access.
/// </summary>
public sealed class AuthenticationService : IAuthenticationService
{
    private readonly IRepository<User> _users;
    private readonly IRepository<Role> _roles;
    private readonly IUserService _userService;
    private readonly IPasswordHasher _hasher;
    private readonly IUserSession _session;
    private readonly IAuditService _audit;
    private readonly INotificationService _notifications;
    private readonly ITextProvider _text;

    /// <summary>Failed attempts that trigger a lockout.</summary>
    public const int MaxFailedAttempts = 5;

    /// <summary>How long a lockout lasts.</summary>
    public static readonly TimeSpan LockoutDuration = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Area label stamped on every audit entry this class writes.
    /// </summary>
    private const string Area = "Security";

    public AuthenticationService(IRepository<User> users, IRepository<Role> roles,
        IUserService userService, IPasswordHasher hasher, IUserSession session,
        IAuditService audit, INotificationService notifications, ITextProvider text)
    {
        _users = users;
        _roles = roles;
        _userService = userService;
        _hasher = hasher;
        _session = session;
        _audit = audit;
        _notifications = notifications;
        _text = text;
    }

    /// <summary>
    /// The setup flow uses this count to decide whether the first-run bootstrap is still open.
    /// </summary>
    public async Task<bool> HasAnyUserAsync() => await _users.CountAsync() > 0;

    public async Task<OperationResult> CreateInitialAdministratorAsync(string username, string fullName, string password)
    {
        // Once any user exists this path refuses, so it only ever creates the very first account.
        if (await HasAnyUserAsync())
            return OperationResult.Fail(_text.Get("Err_SetupAlreadyDone"));

        // Seeds the default roles when the role store is empty. First then picks the administrator
        // role and throws if no role has IsAdministrator set.
        await _userService.EnsureDefaultRolesAsync();
        var admin = (await _roles.GetAllAsync()).First(r => r.IsAdministrator);

        // Validation, trimming and hashing happen inside CreateUserAsync. With no session yet it
        // skips its own audit entry, which is why this method writes one.
        var created = await _userService.CreateUserAsync(new User
        {
            Username = username,
            FullName = fullName,
            RoleId = admin.Id,
            IsActive = true
        }, password);
        if (!created.Success) return created;

        // Trimmed to match the username that CreateUserAsync stored.
        await _audit.LogAsync("Create", Area, _text.Format("Audit_InitialAdmin", username.Trim()),
            created.Value!.Id.ToString(), username.Trim());
        return OperationResult.Ok();
    }

    public async Task<OperationResult<CurrentUserInfo>> LoginAsync(string username, string password)
    {
        // The password is checked with IsNullOrEmpty rather than a whitespace check, so a password
        // made of spaces still goes on to verification.
        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrEmpty(password))
            return OperationResult<CurrentUserInfo>.Fail(_text.Get("Err_LoginRequired"));

        var name = username.Trim();
        var all = await _users.GetAllAsync();
        // The whole user list is loaded and matched case-insensitively on the trimmed name, so "
        // Admin " finds "admin".
        var user = all.FirstOrDefault(u => string.Equals(u.Username, name, StringComparison.OrdinalIgnoreCase));

        if (user is null)
        {
            var masked = SensitiveMask.MaskPrefix(name); // audit must never store a full username
            using (SystemWriteScope.Enter())
                await _audit.LogAsync("LoginFailed", Area, _text.Format("Audit_LoginUnknownUser", masked), null, masked);
            return OperationResult<CurrentUserInfo>.Fail(_text.Get("Err_InvalidCredentials")); // never reveal which part failed
        }

        // A lockout blocks sign-in before the password is checked, so attempts during it neither
        // count nor reach the hasher. Minutes left are rounded up: 2.3 remaining shows as 3.
        if (user.LockoutUntil is { } until && until > DateTime.Now)
            return OperationResult<CurrentUserInfo>.Fail(
                _text.Format("Err_AccountLocked", Math.Ceiling((until - DateTime.Now).TotalMinutes)));

        if (!_hasher.Verify(password, user.PasswordHash))
        {
            // FailedLoginAttempts drives the lockout and restarts at zero when one begins, while
            // FailedAttemptsSinceLastLogin keeps growing until a clean sign-in. Example: five
            // wrong passwords lock the account for LockoutDuration and leave the counters at 0 and
            // 5. After the lockout expires, five more lock it again and leave 0 and 10.
            user.FailedLoginAttempts++;
            user.FailedAttemptsSinceLastLogin++;
            if (user.FailedLoginAttempts >= MaxFailedAttempts)
            {
                user.LockoutUntil = DateTime.Now.Add(LockoutDuration);
                user.FailedLoginAttempts = 0;
            }
            using (SystemWriteScope.Enter())
            {
                await _users.UpdateAsync(user);
                await _audit.LogAsync("LoginFailed", Area, _text.Format("Audit_LoginFailed", user.Username),
                    user.Id.ToString(), user.Username);
            }
            return OperationResult<CurrentUserInfo>.Fail(_text.Get("Err_InvalidCredentials"));
        }

        // The active flag is checked only after a correct password. Wrong guesses against a
        // disabled account still count toward lockout, and only someone who knows the password
        // sees the disabled message.
        if (!user.IsActive)
            return OperationResult<CurrentUserInfo>.Fail(_text.Get("Err_UserDisabled"));

        var role = await _roles.GetByIdAsync(user.RoleId); // no role → deny, fail-closed
        if (role is null)
            return OperationResult<CurrentUserInfo>.Fail(_text.Get("Err_UserHasNoRole"));

        // Captured before the reset below so the notice can still report it.
        var failedSinceLast = user.FailedAttemptsSinceLastLogin;

        // Counters and lockout are cleared and persisted before the session is set.
        user.FailedLoginAttempts = 0;
        user.FailedAttemptsSinceLastLogin = 0;
        user.LockoutUntil = null;
        user.LastLoginAt = DateTime.Now;
        // Sign-in's own records pass the read-only guard: a user must be able to sign in to reach
        // the licence page. The session is set outside the scope, so its listeners don't inherit it.
        using (SystemWriteScope.Enter())
            await _users.UpdateAsync(user);

        var info = new CurrentUserInfo { User = user, Role = role };
        _session.Set(info);
        using (SystemWriteScope.Enter())
        {
            await _audit.LogAsync("Login", Area, _text.Format("Audit_Login", user.Username), user.Id.ToString());

            // Brute-force visibility: the next time this account signs in cleanly, its inbox
            // says how many failed attempts happened since the last successful login.
            if (failedSinceLast > 0)
                await _notifications.AddAsync(user.Id, _text.Get("Notif_FailedLoginsTitle"),
                    _text.Format("Notif_FailedLoginsBody", failedSinceLast),
                    NotificationSeverity.Warning);
        }

        return OperationResult<CurrentUserInfo>.Ok(info);
    }

    public async Task LogoutAsync()
    {
        // An audit entry is written only when someone was signed in; the session is cleared either
        // way.
        var current = _session.Current;
        if (current is not null)
            using (SystemWriteScope.Enter())
                await _audit.LogAsync("Logout", Area, _text.Format("Audit_Logout", current.User.Username),
                    current.User.Id.ToString());
        _session.Set(null);
    }

    public async Task<OperationResult> ChangePasswordAsync(string currentPassword, string newPassword)
    {
        var current = _session.Current;
        if (current is null) return OperationResult.Fail(_text.Get("Err_NotSignedIn"));

        // Reloaded from the store rather than taken from the session copy, so the hash checked is
        // the persisted one.
        var user = await _users.GetByIdAsync(current.User.Id);
        if (user is null) return OperationResult.Fail(_text.Get("Err_NotSignedIn"));

        // A null current password becomes an empty string, so the hasher is never handed null for
        // it.
        if (!_hasher.Verify(currentPassword ?? "", user.PasswordHash))
            return OperationResult.Fail(_text.Get("Err_CurrentPasswordWrong"));

        var policyError = PasswordPolicy.Validate(newPassword, _text);
        if (policyError is not null) return OperationResult.Fail(policyError);

        // Runs after the policy check, and refuses a new password that verifies against the old
        // hash.
        if (_hasher.Verify(newPassword, user.PasswordHash))
            return OperationResult.Fail(_text.Get("Err_PasswordSame"));

        user.PasswordHash = _hasher.Hash(newPassword);
        user.MustChangePassword = false;
        user.UpdatedAt = DateTime.Now;
        user.UpdatedBy = user.Id;
        await _users.UpdateAsync(user);
        // The session gets the reloaded user, so MustChangePassword reads false at once; the role
        // is carried over from the old session.
        _session.Set(new CurrentUserInfo { User = user, Role = current.Role });
        await _audit.LogAsync("PasswordChange", Area, _text.Format("Audit_PasswordChanged", user.Username),
            user.Id.ToString());
        return OperationResult.Ok();
    }
}
