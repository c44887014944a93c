/*
 * Backs the users-and-roles settings page. LoadAsync fetches roles and users from IUserService and
 * builds the role options and user rows, and a search filter copies the matching rows into Users.
 * The user editor and the password reset panel never show together: opening either one closes the
 * other. The role editor is filled by OpenRole whenever a role is selected or added. Every save
 * runs through RunAsync and Check, and a successful save reloads everything, so the lists and role
 * names match what was stored.
 */
using System.Collections.ObjectModel;
using BrinoMex.App.Services;
using BrinoMex.Core.Modules;
using BrinoMex.Core.Common;
using BrinoMex.Core.Security;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BrinoMex.App.ViewModels.Settings;

public sealed partial class UsersAndRolesViewModel : ViewModelBase, IPageViewModel
{
    private readonly IUserService _users;
    private readonly IUserSession _session;
    private readonly LocalizationService _localization;

    public UsersAndRolesViewModel(
        UiContext ui,
        IUserService users,
        IUserSession session,
        LocalizationService localization) : base(ui)
    {
        _users = users;
        _session = session;
        _localization = localization;
        // The collections are created once and then cleared and refilled in place, so anything
        // bound to them never has to be re-pointed.
        Users = [];
        RoleOptions = [];
        Roles = [];
        PermissionRows = [];
        SpecialPermissions = [];
        EditUsername = "";
        EditFullName = "";
        EditEmail = "";
        EditPhone = "";
        // New-user defaults are an active account that must change its password. AddUser sets
        // these same values again each time it opens.
        EditActive = true;
        EditPassword = "";
        EditConfirmPassword = "";
        EditMustChange = true;
        ResetPassword = "";
        ResetConfirm = "";
        ResetMustChange = true;
        RoleNameAr = "";
        RoleNameEn = "";
    }

    public string Title => T("Settings_Users");

    public ObservableCollection<UserRowViewModel> Users { get; }

    public ObservableCollection<RoleOption> RoleOptions { get; }

    public ObservableCollection<Role> Roles { get; }

    public ObservableCollection<PermissionRow> PermissionRows { get; }

    public ObservableCollection<PermissionCell> SpecialPermissions { get; }

    [ObservableProperty]
    private string _search = "";

    /// <summary>
    /// Holds the unfiltered rows from the last reload. Users is a filtered copy of this list,
    /// rebuilt on every reload and on every Search change.
    /// </summary>
    private List<UserRowViewModel> _allUsers = [];

    partial void OnSearchChanged(string value) => ApplyUserFilter();

    // ---- User editing ----

    [ObservableProperty]
    private bool _isUserEditorOpen;

    [ObservableProperty]
    private Guid? _editingUserId;

    /// <summary>
    /// This property is derived, not generated, so OnEditingUserIdChanged raises its change notice
    /// by hand.
    /// </summary>
    public bool IsNewUser => EditingUserId is null;

    partial void OnEditingUserIdChanged(Guid? value) => OnPropertyChanged(nameof(IsNewUser));

    [ObservableProperty]
    private string _editUsername;

    [ObservableProperty]
    private string _editFullName;

    [ObservableProperty]
    private string _editEmail;

    [ObservableProperty]
    private string _editPhone;

    [ObservableProperty]
    private RoleOption? _editRole;

    [ObservableProperty]
    private bool _editActive;

    [ObservableProperty]
    private string _editPassword;

    [ObservableProperty]
    private string _editConfirmPassword;

    [ObservableProperty]
    private bool _editMustChange;

    [ObservableProperty]
    private UserRowViewModel? _resetTarget;

    [ObservableProperty]
    private string _resetPassword;

    [ObservableProperty]
    private string _resetConfirm;

    [ObservableProperty]
    private bool _resetMustChange;

    // ---- Role editing ----

    [ObservableProperty]
    private Role? _selectedRole;

    partial void OnSelectedRoleChanged(Role? value)
    {
        // A null selection leaves the editor as it is. AddRole relies on this: it clears the
        // selection and then opens a blank role.
        if (value is not null) OpenRole(value);
    }

    [ObservableProperty]
    private bool _isRoleEditorOpen;

    [ObservableProperty]
    private string _roleNameAr;

    [ObservableProperty]
    private string _roleNameEn;

    [ObservableProperty]
    private bool _roleIsAdministrator;

    /// <summary>
    /// When this is null, the next SaveRoleAsync creates a role with a fresh Guid, and
    /// DeleteRoleAsync does nothing.
    /// </summary>
    private Guid? _editingRoleId;

    public Task LoadAsync() => RunAsync(ReloadAsync);

    private async Task ReloadAsync()
    {
        // Display names are resolved once per reload as fixed strings. A language switch therefore
        // shows up in role options and user rows only after the next reload.
        var ar = _localization.IsArabic;
        var roles = await _users.GetRolesAsync();
        RoleOptions.Clear();
        Roles.Clear();
        foreach (var r in roles)
        {
            RoleOptions.Add(new RoleOption(r.Id, r.DisplayName(ar), r.IsAdministrator));
            Roles.Add(r);
        }

        var users = await _users.GetUsersAsync();
        // Each row carries the role name looked up by RoleId. A user whose role is not among the
        // loaded roles shows a dash.
        _allUsers = users.Select(u => new UserRowViewModel(
            u, roles.FirstOrDefault(r => r.Id == u.RoleId)?.DisplayName(ar) ?? "—")).ToList();
        ApplyUserFilter();
    }

    private void ApplyUserFilter()
    {
        // The term is trimmed, so an empty or all-space term matches every user. Matching ignores
        // case and checks the username or the full name. For example, "ali" matches the username
        // "Ali.K".
        var s = Search.Trim();
        Users.Clear();
        foreach (var u in _allUsers.Where(u =>
            s.Length == 0
            || u.Username.Contains(s, StringComparison.OrdinalIgnoreCase)
            || u.FullName.Contains(s, StringComparison.OrdinalIgnoreCase)))
        {
            Users.Add(u);
        }
    }

    [RelayCommand]
    private void AddUser()
    {
        EditingUserId = null;
        // This chained assignment also clears both password fields, so values typed earlier never
        // carry over into a new user.
        EditUsername = EditFullName = EditEmail = EditPhone = EditPassword = EditConfirmPassword = "";
        // Default to a non-administrator role: handing out administrator by
        // accident would be a serious mistake.
        EditRole = RoleOptions.FirstOrDefault(r => !r.IsAdministrator) ?? RoleOptions.FirstOrDefault();
        EditActive = true;
        EditMustChange = true;
        ResetTarget = null;
        ErrorMessage = SuccessMessage = null;
        IsUserEditorOpen = true;
    }

    [RelayCommand]
    private void EditUser(UserRowViewModel row)
    {
        var u = row.User;
        EditingUserId = u.Id;
        EditUsername = u.Username;
        EditFullName = u.FullName;
        EditEmail = u.Email ?? "";
        EditPhone = u.Phone ?? "";
        // If the user's role is not in RoleOptions, EditRole becomes null, and saving then sends
        // Guid.Empty as the RoleId.
        EditRole = RoleOptions.FirstOrDefault(r => r.Id == u.RoleId);
        EditActive = u.IsActive;
        EditMustChange = u.MustChangePassword;
        ResetTarget = null;
        ErrorMessage = SuccessMessage = null;
        IsUserEditorOpen = true;
    }

    [RelayCommand]
    private void CancelUser()
    {
        IsUserEditorOpen = false;
        ErrorMessage = null;
    }

    [RelayCommand]
    private Task SaveUserAsync() => RunAsync(async () =>
    {
        // The User object is built before the mode is checked. On update, no password is passed,
        // so only the profile, role and status go to the service.
        var user = new User
        {
            Id = EditingUserId ?? Guid.NewGuid(),
            Username = EditUsername,
            FullName = EditFullName,
            Email = EditEmail,
            Phone = EditPhone,
            RoleId = EditRole?.Id ?? Guid.Empty,
            IsActive = EditActive,
            MustChangePassword = EditMustChange,
        };

        if (EditingUserId is null)
        {
            // The password confirmation is checked only when creating a user, and before any
            // service call.
            if (EditPassword != EditConfirmPassword)
            {
                ErrorMessage = T("Err_PasswordMismatch");
                return;
            }

            if (!Check(await _users.CreateUserAsync(user, EditPassword))) return;
        }
        else if (!Check(await _users.UpdateUserAsync(user)))
        {
            return;
        }

        // Fields are cleared and the editor closed only after a successful save. On failure, the
        // editor stays open with the typed values.
        EditPassword = EditConfirmPassword = "";
        IsUserEditorOpen = false;
        SuccessMessage = T("Common_Saved");
        await ReloadAsync();
    });

    [RelayCommand]
    private void StartReset(UserRowViewModel row)
    {
        IsUserEditorOpen = false;
        ResetTarget = row;
        ResetPassword = ResetConfirm = "";
        // The reset forces a change at next sign-in by default unless the target is the signed-in
        // user. If no session is current, the comparison is true, so the change is forced.
        ResetMustChange = row.User.Id != _session.Current?.User.Id;
        ErrorMessage = SuccessMessage = null;
    }

    [RelayCommand]
    private void CancelReset()
    {
        ResetTarget = null;
        ErrorMessage = null;
    }

    [RelayCommand]
    private Task SaveResetAsync() => RunAsync(async () =>
    {
        if (ResetTarget is null) return;
        if (ResetPassword != ResetConfirm)
        {
            ErrorMessage = T("Err_PasswordMismatch");
            return;
        }

        if (!Check(await _users.ResetPasswordAsync(ResetTarget.User.Id, ResetPassword, ResetMustChange))) return;
        // The username is read here, before ResetTarget is cleared on the next line.
        SuccessMessage = Text.Format("Users_PasswordResetDone", ResetTarget.Username);
        ResetTarget = null;
        ResetPassword = ResetConfirm = "";
        await ReloadAsync();
    });

    // ---- Roles ----

    [RelayCommand]
    private void AddRole()
    {
        // SelectedRole is cleared first so the old role is not reopened. _editingRoleId is nulled
        // after OpenRole, because OpenRole stores the blank Role's Id, which would otherwise be
        // sent on save.
        SelectedRole = null;
        OpenRole(new Role());
        _editingRoleId = null;
    }

    private void OpenRole(Role role)
    {
        var ar = _localization.IsArabic;
        _editingRoleId = role.Id;
        RoleNameAr = role.NameAr;
        RoleNameEn = role.NameEn;
        RoleIsAdministrator = role.IsAdministrator;

        // For an administrator role, every permission shows as granted, whatever its stored list
        // holds.
        bool Has(string key) => role.IsAdministrator || role.Permissions.Contains(key);

        PermissionRows.Clear();
        foreach (var m in ModuleCatalog.All)
        {
            // An action the module does not offer gets IsApplicable false and is never shown as
            // granted, even when the role's list contains its key.
            PermissionCell Cell(string action) => new()
            {
                Key = Permissions.For(m.Key, action),
                IsApplicable = Permissions.ActionsFor(m).Contains(action),
                IsGranted = Permissions.ActionsFor(m).Contains(action) && Has(Permissions.For(m.Key, action)),
            };
            PermissionRows.Add(new PermissionRow
            {
                ModuleName = m.DisplayName(ar),
                View = Cell("view"),
                Create = Cell("create"),
                Edit = Cell("edit"),
                Delete = Cell("delete"),
            });
        }

        SpecialPermissions.Clear();
        foreach (var key in Permissions.SpecialPermissions)
        {
            SpecialPermissions.Add(new PermissionCell
            {
                Key = key,
                Label = T("Perm_" + key.Replace('.', '_')),
                IsGranted = Has(key),
            });
        }

        ErrorMessage = SuccessMessage = null;
        IsRoleEditorOpen = true;
    }

    [RelayCommand]
    private Task SaveRoleAsync() => RunAsync(async () =>
    {
        // Collects only applicable, checked cells, taken from each row's Cells and from the
        // special list. Keys for unchecked cells are dropped, so the saved list replaces the old
        // one completely.
        var granted = PermissionRows.SelectMany(r => r.Cells)
            .Concat(SpecialPermissions)
            .Where(c => c.IsApplicable && c.IsGranted)
            .Select(c => c.Key)
            .ToList();

        var role = new Role
        {
            Id = _editingRoleId ?? Guid.NewGuid(),
            NameAr = RoleNameAr,
            NameEn = RoleNameEn,
            Permissions = granted,
        };
        var saved = await _users.SaveRoleAsync(role);
        if (!Check(saved)) return;
        SuccessMessage = T("Common_Saved");

        // The Id comes from the saved result, so a newly created role is found again after the
        // reload. Setting SelectedRole then reopens it with fresh data through
        // OnSelectedRoleChanged.
        var id = saved.Value.Id;
        await ReloadAsync();
        SelectedRole = Roles.FirstOrDefault(x => x.Id == id);
    });

    [RelayCommand]
    private Task DeleteRoleAsync() => RunAsync(async () =>
    {
        // Returns early when no role is being edited or the role is not among the loaded roles,
        // which covers a new role that was never saved.
        if (_editingRoleId is not { } id || Roles.All(r => r.Id != id)) return;
        // The confirmation names the role by its Arabic name, whatever the current language is.
        if (!Dialogs.Confirm(T("Roles_DeleteTitle"), Text.Format("Roles_DeleteConfirm", RoleNameAr),
                T("Common_Delete"), destructive: true)) return;
        if (!Check(await _users.DeleteRoleAsync(id))) return;
        IsRoleEditorOpen = false;
        // The editor is closed first. A null selection does not reopen anything, so the reload
        // leaves the editor closed.
        SelectedRole = null;
        await ReloadAsync();
    });
}
