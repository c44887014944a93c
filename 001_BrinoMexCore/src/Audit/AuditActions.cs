/*
 * String constants for the action argument of IAuditService.LogAsync, grouped as sign-in events,
 * record life-cycle changes, data-maintenance operations and refused access. Each value equals its
 * field name, so a stored entry reads the same as the code. Changing a value would file new
 * entries under a different code from old ones.
 */
namespace BrinoMex.Core.Audit;

/// <summary>
/// Standard audit action codes (architecture rule 16: every register audit
/// records user, action and time). Modules may add their own codes; these
/// constants only cover the fundamentals shared by everything.
/// </summary>
public static class AuditActions
{
    public const string Login = "Login";
    public const string LoginFailed = "LoginFailed";
    public const string Logout = "Logout";

    public const string Create = "Create";
    public const string Update = "Update";
    public const string Disable = "Disable";
    public const string Enable = "Enable";
    public const string Delete = "Delete";
    public const string Reorder = "Reorder";

    public const string PasswordChange = "PasswordChange";
    public const string Backup = "Backup";
    public const string Restore = "Restore";
    public const string RestoreDefaults = "RestoreDefaults";
    public const string Archive = "Archive";
    public const string RestoreArchived = "RestoreArchived";
    public const string Export = "Export";
    public const string Print = "Print";

    public const string AccessDenied = "AccessDenied";
}
