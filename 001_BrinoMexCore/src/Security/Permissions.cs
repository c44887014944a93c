/*
 * Builds and lists permission keys of the form module.action. For joins the two parts, ActionsFor
 * picks the actions a module allows, and AllPermissionKeys walks ModuleCatalog.All and then
 * appends the special keys. UserService drops any role permission not produced by
 * AllPermissionKeys, so only keys listed here can be stored.
 */
using BrinoMex.Core.Modules;

namespace BrinoMex.Core.Security;

/// <summary>
/// Permission keys. A permission is <c>"{moduleKey}.{action}"</c>;
/// action suffixes are always lower-case.
/// </summary>
public static class Permissions
{
    public const string View = "view";
    public const string Create = "create";
    public const string Edit = "edit";
    public const string Delete = "delete";

    /// <summary>Office data, letterhead and backup.</summary>
    public const string SettingsManage = "settings.manage";

    /// <summary>Users and roles.</summary>
    public const string UsersManage = "users.manage";

    /// <summary>See national ID, passport, phone, email in full.</summary>
    public const string SensitiveView = "sensitive.view";

    /// <summary>See cases the user is not responsible for.</summary>
    public const string CasesViewAll = "cases.view_all";

    /// <summary>
    /// For("cases", "edit") gives "cases.edit". Nothing is validated or lower-cased here.
    /// </summary>
    public static string For(string moduleKey, string action) => $"{moduleKey}.{action}";

    /// <summary>Action suffixes a module can be granted; <c>view</c> is always included.</summary>
    public static IEnumerable<string> ActionsFor(ModuleDefinition module)
        => module.HasEditPermissions
            ? [View, Create, Edit, Delete]
            : [View];

    /// <summary>Every permission key the system knows, for the role editor.</summary>
    public static IEnumerable<string> AllPermissionKeys()
    {
        foreach (var module in ModuleCatalog.All)
            foreach (var action in ActionsFor(module))
                yield return For(module.Key, action);

        foreach (var p in SpecialPermissions)
            yield return p;
    }

    /// <summary>
    /// Not derived from any module definition, so AllPermissionKeys yields them separately after
    /// the per-module keys.
    /// </summary>
    public static readonly string[] SpecialPermissions =
    [
        SettingsManage, UsersManage, SensitiveView, CasesViewAll
    ];
}
