/*
 * Holds the display types behind user management: role choices for pickers, read-only user grid
 * rows whose lock state and last-login text are worked out once, and a permission grid where each
 * module row holds four checkbox cells.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrinoMex.Core.Common;
using BrinoMex.Core.Security;

namespace BrinoMex.App.ViewModels.Settings;

/// <summary>
/// A selectable role; displays as its name.
/// </summary>
public sealed record RoleOption(Guid Id, string Name, bool IsAdministrator)
{
    /// <summary>
    /// Pickers that display an item's ToString text list roles by name.
    /// </summary>
    public override string ToString() => Name;
}

/// <summary>
/// A row in the users grid — the entity plus a couple of derived display values.
/// </summary>
public sealed class UserRowViewModel
{
    public UserRowViewModel(User user, string roleName)
    {
        User      = user;
        Username  = user.Username;
        FullName  = user.FullName;
        RoleName  = roleName;
        IsActive  = user.IsActive;
        // A user counts as locked only while a lockout end exists and is later than the local
        // clock at construction; the value is not refreshed as time passes.
        IsLocked  = user.LockoutUntil is { } until && until > DateTime.Now;
        // A dash is shown when the user has never logged in.
        LastLogin = user.LastLoginAt?.ToString("dd/MM/yyyy HH:mm") ?? "—";
    }

    public User    User      { get; }
    public string  Username  { get; }
    public string  FullName  { get; }
    public string  RoleName  { get; }
    public bool    IsActive  { get; }
    public bool    IsLocked  { get; }
    public string  LastLogin { get; }
}

/// <summary>
/// One cell of the permission grid for the role being edited. The
/// <see cref="IsGranted"/> flag is observable so it can be two-way bound to a CheckBox.
/// </summary>
public sealed partial class PermissionCell : ObservableObject
{
    [ObservableProperty] private bool _isGranted;

    /// <summary>Permission key this cell stands for.</summary>
    public required string Key { get; init; }

    /// <summary>False when the cell does not apply.</summary>
    public bool IsApplicable { get; init; } = true;

    /// <summary>Column heading.</summary>
    public string Label { get; init; } = "";
}

/// <summary>
/// A row in the permission grid: label on the side, cells under each operation.
/// </summary>
public sealed class PermissionRow
{
    public required string ModuleName { get; init; }
    public required PermissionCell View { get; init; }
    public required PermissionCell Create { get; init; }
    public required PermissionCell Edit { get; init; }
    public required PermissionCell Delete { get; init; }

    /// <summary>
    /// Yields the cells in the fixed order View, Create, Edit, Delete, building a new array on each
    /// read.
    /// </summary>
    public IEnumerable<PermissionCell> Cells => new[] { View, Create, Edit, Delete };
}
