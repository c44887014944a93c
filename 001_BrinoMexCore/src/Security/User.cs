/*
 * Stored user account: identity and contact fields, a role reference, the password hash, and the
 * counters and lockout time that sign-in updates.
 */
using BrinoMex.Core.Common;

namespace BrinoMex.Core.Security;

/// <summary>A person who signs in to BrinoMex.</summary>
[Collection("Users")]
public class User : EntityBase
{
    public string Username { get; set; } = "";

    /// <summary>Display name, shown next to work the user did.</summary>
    public string FullName { get; set; } = "";

    public string? Email { get; set; }
    public string? Phone { get; set; }

    /// <summary>
    /// Must refer to a stored role. User validation rejects a missing role, and sign-in is denied
    /// if the role is gone.
    /// </summary>
    public Guid RoleId { get; set; }
    public bool IsActive { get; set; } = true;

    /// <summary>Password hash; see <see cref="IPasswordHasher"/>.</summary>
    public string PasswordHash { get; set; } = "";

    /// <summary>Forces a password change at the next sign-in (set by an administrator).</summary>
    public bool MustChangePassword { get; set; }

    /// <summary>
    /// Set on each successful sign-in, in local time.
    /// </summary>
    public DateTime? LastLoginAt { get; set; }

    // --- Login lockout state --------------------------------------------------
    public int FailedLoginAttempts { get; set; }

    /// <summary>Failed attempts since the account last signed in successfully — drives the
    /// brute-force notice shown to the user, distinct from the lockout counter.</summary>
    public int FailedAttemptsSinceLastLogin { get; set; }

    /// <summary>The account cannot sign in until this time passes.</summary>
    public DateTime? LockoutUntil { get; set; }
}
