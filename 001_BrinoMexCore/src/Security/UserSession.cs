/*
 * Holds the signed-in user and role in memory and raises Changed on every Set, so screens re-read
 * Current after sign-in, sign-out or a refresh.
 */
namespace BrinoMex.Core.Security;

/// <summary>The signed-in user with the role resolved — what every screen reads.</summary>
public sealed class CurrentUserInfo
{
    public required User User { get; init; }
    public required Role Role { get; init; }
}

/// <inheritdoc cref="IUserSession"/>
public sealed class UserSession : IUserSession
{
    public CurrentUserInfo? Current { get; private set; }

    public event EventHandler? Changed;

    public void Set(CurrentUserInfo? user)
    {
        Current = user;
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
