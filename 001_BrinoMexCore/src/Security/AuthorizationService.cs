/*
 * Permission checks read the shared session on every call, so they follow sign-in, sign-out and
 * in-place role refreshes without caching anything.
 */
namespace BrinoMex.Core.Security;

/// <summary>
/// Answers "may the current user do this?" against the signed-in session.
/// </summary>
public sealed class AuthorizationService : IAuthorizationService
{
    private readonly IUserSession _session;

    public AuthorizationService(IUserSession session) => _session = session;

    /// <summary>
    /// False when nobody is signed in.
    /// </summary>
    public bool IsAdministrator => _session.Current?.Role.IsAdministrator ?? false;

    /// <summary>An administrator has every permission; anyone else needs the role to include it.</summary>
    public bool Has(string permission)
    {
        var current = _session.Current;
        if (current is null) return false;                              // nobody signed in → deny
        if (current.Role.IsAdministrator) return true;
        // Exact, case-sensitive match on the stored key; Can("cases", "edit") looks for
        // "cases.edit".
        return current.Role.Permissions.Contains(permission);
    }

    public bool Can(string moduleKey, string action) => Has(Permissions.For(moduleKey, action));
}
