/*
 * Manages user accounts and roles: creating, editing and resetting users, saving and deleting
 * roles, and seeding default roles on first run. Each write first collects localized validation
 * errors, then stamps timestamps and the acting user from the session, persists through the
 * repositories and writes an audit entry. Two rules guard administration: the administrator role
 * cannot be edited or deleted, and no user edit may remove the last active administrator. When the
 * signed-in user's own role is saved, the session is refreshed so the new permissions apply at
 * once.
 */
using System.Text.RegularExpressions;
using BrinoMex.Core.Abstractions;
using BrinoMex.Core.Audit;
using BrinoMex.Core.Common;

namespace BrinoMex.Core.Security;

public sealed partial class UserService : IUserService
{
    private readonly IRepository<User> _users;
    private readonly IRepository<Role> _roles;
    private readonly IPasswordHasher _hasher;
    private readonly IUserSession _session;
    private readonly IAuditService _audit;
    private readonly ITextProvider _text;

    private const string Area = "Users";

    /// <summary>
    /// 3 to 50 characters of Latin letters, digits, dot, underscore or hyphen. "a.b" passes; "ab"
    /// and any name with a space fail.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z0-9._\-]{3,50}$")]
    private static partial Regex UsernamePattern();

    public UserService(IRepository<User> users, IRepository<Role> roles, IPasswordHasher hasher,
        IUserSession session, IAuditService audit, ITextProvider text)
    {
        _users = users;
        _roles = roles;
        _hasher = hasher;
        _session = session;
        _audit = audit;
        _text = text;
    }

    public async Task<IReadOnlyList<User>> GetUsersAsync() =>
        (await _users.GetAllAsync()).OrderBy(u => u.FullName).ToList();

    /// <summary>
    /// Administrator roles come first (true sorts after false, hence descending), then roles sort
    /// by Arabic name.
    /// </summary>
    public async Task<IReadOnlyList<Role>> GetRolesAsync() =>
        (await _roles.GetAllAsync()).OrderByDescending(r => r.IsAdministrator).ThenBy(r => r.NameAr).ToList();

    public async Task<OperationResult<User>> CreateUserAsync(User user, string password)
    {
        // User and password errors are gathered into one result, so the caller sees all of them
        // together.
        var validation = await ValidateUserAsync(user, isNew: true);
        var passwordError = PasswordPolicy.Validate(password, _text);
        if (passwordError is not null) validation.Errors.Add(passwordError);
        if (!validation.Success) return OperationResult<User>.From(validation);

        user.Username = user.Username.Trim();
        user.FullName = user.FullName.Trim();
        user.PasswordHash = _hasher.Hash(password);
        user.CreatedAt = DateTime.Now;
        // Null when no one is signed in, as during the first-run bootstrap.
        user.CreatedBy = _session.Current?.User.Id;
        await _users.AddAsync(user);
        // The bootstrap administrator is created before anyone signs in and is audited by the caller.
        if (_session.Current is not null)
            await _audit.LogAsync("Create", Area, _text.Format("Audit_UserCreated", user.Username), user.Id.ToString());
        return OperationResult<User>.Ok(user);
    }

    public async Task<OperationResult> UpdateUserAsync(User user)
    {
        var existing = await _users.GetByIdAsync(user.Id);
        if (existing is null) return OperationResult.Fail(_text.Get("Err_NotFound"));

        var validation = await ValidateUserAsync(user, isNew: false);
        if (!validation.Success) return validation;

        // Null without a session, in which case the self-disable guard never matches.
        var currentId = _session.Current?.User.Id;
        if (currentId == user.Id && !user.IsActive)
            return OperationResult.Fail(_text.Get("Err_CannotDisableSelf"));

        var allRoles = await _roles.GetAllAsync();
        // Resolved against the full role list; a RoleId with no matching role counts as not
        // administrator.
        bool IsAdmin(Guid roleId) => allRoles.Any(r => r.Id == roleId && r.IsAdministrator);

        // Refuse any change that would leave the system with no active administrator —
        // nobody could manage users or settings any more.
        var wasAdmin = IsAdmin(existing.RoleId) && existing.IsActive;
        var staysAdmin = IsAdmin(user.RoleId) && user.IsActive;
        if (wasAdmin && !staysAdmin)
        {
            var all = await _users.GetAllAsync();
            var otherActiveAdmins = all.Count(u => u.Id != user.Id && u.IsActive && IsAdmin(u.RoleId));
            if (otherActiveAdmins == 0)
                return OperationResult.Fail(_text.Get("Err_LastAdministrator"));
        }

        // Username stays editable: it is only a sign-in alias, and Arabic names do not carry
        // well in a Latin one.
        existing.Username = user.Username.Trim();
        // Only these contact, role and state fields are copied from the incoming user. The hash,
        // lockout counters, MustChangePassword and creation stamps stay as stored.
        existing.FullName = user.FullName.Trim();
        existing.Email = user.Email?.Trim();
        existing.Phone = user.Phone?.Trim();
        existing.RoleId = user.RoleId;

        // A change of the active state is audited as Enable/Disable rather than Update.
        var statusChanged = existing.IsActive != user.IsActive;
        // Must come after statusChanged is computed from the old value.
        existing.IsActive = user.IsActive;

        existing.UpdatedAt = DateTime.Now;
        existing.UpdatedBy = currentId;
        await _users.UpdateAsync(existing);
        // Update is logged even when no field actually differed.
        var action = statusChanged
            ? (user.IsActive ? "Enable" : "Disable")
            : "Update";
        await _audit.LogAsync(action, Area, _text.Format("Audit_UserUpdated", existing.Username), existing.Id.ToString());
        return OperationResult.Ok();
    }

    public async Task<OperationResult> ResetPasswordAsync(Guid userId, string newPassword, bool mustChange)
    {
        var user = await _users.GetByIdAsync(userId);
        if (user is null) return OperationResult.Fail(_text.Get("Err_NotFound"));

        var policyError = PasswordPolicy.Validate(newPassword, _text);
        if (policyError is not null) return OperationResult.Fail(policyError);

        // Unlike ChangePasswordAsync, there is no current-password check and no comparison with
        // the old password here.
        user.PasswordHash = _hasher.Hash(newPassword);
        user.MustChangePassword = mustChange;
        // Clears the lockout so the account can sign in at once. FailedAttemptsSinceLastLogin is
        // left as is, so the next clean sign-in still reports those attempts.
        user.FailedLoginAttempts = 0;
        user.LockoutUntil = null;
        user.UpdatedAt = DateTime.Now;
        user.UpdatedBy = _session.Current?.User.Id;
        await _users.UpdateAsync(user);
        await _audit.LogAsync("PasswordChange", Area, _text.Format("Audit_PasswordReset", user.Username),
            user.Id.ToString());
        return OperationResult.Ok();
    }

    public async Task<OperationResult<Role>> SaveRoleAsync(Role role)
    {
        var errors = new List<string>();
        if (string.IsNullOrWhiteSpace(role.NameAr)) errors.Add(_text.Get("Err_NameArRequired"));

        var all = await _roles.GetAllAsync();
        // Names are compared trimmed and case-insensitively against other roles only, so a role
        // being edited never clashes with its own name.
        if (all.Any(r => r.Id != role.Id && string.Equals(r.NameAr.Trim(), role.NameAr?.Trim(), StringComparison.OrdinalIgnoreCase)))
            errors.Add(_text.Get("Err_DuplicateName"));

        // The administrator role is locked: if it were renamed or downgraded on edit,
        // no one could manage users or settings any more.
        var existing = all.FirstOrDefault(r => r.Id == role.Id);
        // Any edit of a stored administrator role is refused outright, whatever fields changed.
        if (existing?.IsAdministrator == true)
            errors.Add(_text.Get("Err_AdminRoleLocked"));

        if (errors.Count > 0) return OperationResult<Role>.Fail(errors.ToArray());

        // Only permission keys the system actually knows are kept.
        var known = Permissions.AllPermissionKeys().ToHashSet();
        // NameAr is non-blank here, because a blank name made the method return above.
        role.NameAr = role.NameAr.Trim();
        role.NameEn = role.NameEn?.Trim() ?? "";
        // Forced off, so a role saved through this method never gains administrator status.
        role.IsAdministrator = false;
        // Unknown keys are dropped and repeats are kept once: a list holding one valid key twice
        // plus a key not from AllPermissionKeys ends with that valid key once.
        role.Permissions = role.Permissions.Where(known.Contains).Distinct().ToList();
        role.UpdatedAt = DateTime.Now;
        role.UpdatedBy = _session.Current?.User.Id;

        // existing is null when the id is not among stored roles, so the role is added, and only
        // then is CreatedBy set.
        if (existing is null)
        {
            role.CreatedBy = _session.Current?.User.Id;
            await _roles.AddAsync(role);
            await _audit.LogAsync("Create", Area, _text.Format("Audit_RoleSaved", role.NameAr), role.Id.ToString());
        }
        else
        {
            await _roles.UpdateAsync(role);
            await _audit.LogAsync("Update", Area, _text.Format("Audit_RoleSaved", role.NameAr), role.Id.ToString());
        }

        // A permission change is only seen after the next sign-in, except where the signed-in
        // user edited their own role — refresh that in place.
        var current = _session.Current;
        if (current is not null && current.Role.Id == role.Id)
            _session.Set(new CurrentUserInfo { User = current.User, Role = role });

        return OperationResult<Role>.Ok(role);
    }

    public async Task<OperationResult> DeleteRoleAsync(Guid roleId)
    {
        var role = await _roles.GetByIdAsync(roleId);
        if (role is null) return OperationResult.Fail(_text.Get("Err_NotFound"));
        if (role.IsAdministrator) return OperationResult.Fail(_text.Get("Err_AdminRoleLocked"));

        // Counts the users assigned to this role; a role still in use is refused, with that count
        // in the message.
        var inUse = await _users.CountAsync(u => u.RoleId == roleId);
        if (inUse > 0) return OperationResult.Fail(_text.Format("Err_RoleInUse", inUse));

        await _roles.DeleteAsync(roleId);
        await _audit.LogAsync("Delete", Area, _text.Format("Audit_RoleDeleted", role.NameAr), role.Id.ToString());
        return OperationResult.Ok();
    }

    public async Task EnsureDefaultRolesAsync()
    {
        // Runs only when no role exists at all; if any role is present, nothing is seeded or
        // repaired.
        if ((await _roles.GetAllAsync()).Count > 0) return;

        // The administrator role carries no permission keys, because authorization grants
        // administrators everything.
        await _roles.AddAsync(new Role
        {
            NameAr = "مدير النظام", NameEn = "Administrator",
            IsAdministrator = true
        });

        await _roles.AddAsync(new Role
        {
            NameAr = "محامٍ", NameEn = "Lawyer",
            Permissions = [
                .. Grant("dashboard", "view"),
                .. Grant("clients", "view", "create", "edit"),
                .. Grant("cases", "view", "create", "edit"),
                .. Grant("courts", "view"),
                .. Grant("sessions", "view", "create", "edit"),
                .. Grant("calendar", "view"),
                .. Grant("documents", "view", "create", "edit"),
                .. Grant("contracts", "view"),
                .. Grant("tasks", "view", "create", "edit"),
                .. Grant("templates", "view"),
                .. Grant("reports", "view")
            ]
        });

        await _roles.AddAsync(new Role
        {
            NameAr = "سكرتارية", NameEn = "Secretary",
            Permissions = [
                .. Grant("dashboard", "view"),
                .. Grant("clients", "view", "create", "edit"),
                .. Grant("cases", "view"),
                .. Grant("sessions", "view", "create", "edit"),
                .. Grant("calendar", "view"),
                .. Grant("documents", "view", "create"),
                .. Grant("tasks", "view", "create", "edit"),
                .. Grant("templates", "view")
            ]
        });

        await _roles.AddAsync(new Role
        {
            NameAr = "محاسب", NameEn = "Accountant",
            Permissions = [
                .. Grant("dashboard", "view"),
                .. Grant("clients", "view"),
                .. Grant("invoices", "view", "create", "edit"),
                .. Grant("payments", "view", "create", "edit"),
                .. Grant("expenses", "view", "create", "edit"),
                .. Grant("reports", "view")
            ]
        });
    }

    private async Task<OperationResult> ValidateUserAsync(User user, bool isNew)
    {
        var result = new OperationResult();

        var username = user.Username?.Trim() ?? "";
        // The username is matched trimmed, the same form that is stored.
        if (!UsernamePattern().IsMatch(username)) result.Errors.Add(_text.Get("Err_UsernameFormat"));
        if (string.IsNullOrWhiteSpace(user.FullName)) result.Errors.Add(_text.Get("Err_FullNameRequired"));

        var all = await _users.GetAllAsync();
        // For a new user any match is a clash; on update the user's own record is excluded. Names
        // compare case-insensitively, the same way sign-in looks them up.
        if (all.Any(u => (isNew || u.Id != user.Id) &&
                         string.Equals(u.Username, username, StringComparison.OrdinalIgnoreCase)))
            result.Errors.Add(_text.Get("Err_UsernameTaken"));

        // A RoleId with no stored role fails here.
        if (await _roles.GetByIdAsync(user.RoleId) is null) result.Errors.Add(_text.Get("Err_RoleRequired"));
        return result;
    }

    /// <summary>
    /// Expands one module and its actions into keys: Grant("clients", "view", "create") yields
    /// "clients.view" and "clients.create".
    /// </summary>
    internal static IEnumerable<string> Grant(string module, params string[] actions)
        => actions.Select(a => Permissions.For(module, a));
}
