/*
 * Shows the audit trail as rows filtered by a date range, search text and a user. Loading fills
 * the user picker with an "all users" entry followed by each user, selects that first entry, and
 * runs the query. Apply, reset and export all work on the same filter fields and the Entries list.
 * At most 2000 rows are listed while Count holds the full match count, and export writes only the
 * listed rows.
 */
using System.Collections.ObjectModel;
using BrinoMex.App.Services;
using BrinoMex.Core.Audit;
using BrinoMex.Core.Export;
using BrinoMex.Core.Security;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BrinoMex.App.ViewModels;

/// <summary>One render-ready activity row.</summary>
public sealed class AuditRowViewModel
{
    public AuditRowViewModel(AuditEntry e, string actionText)
    {
        Time = e.Timestamp.ToString("dd/MM/yyyy HH:mm:ss");
        Username = e.Username;
        Action = actionText;
        // The raw code is kept alongside the localised label held in Action.
        ActionCode = e.Action;
        Area = e.Area;
        Details = e.Details;
    }

    public string Time { get; }

    public string Username { get; }

    public string Action { get; }

    public string ActionCode { get; }

    public string Area { get; }

    public string Details { get; }
}

/// <summary>User-filter picker entry. A null Id is "all users".</summary>
public sealed record UserFilterOption(Guid? Id, string Name)
{
    /// <summary>
    /// Returning Name lets a picker without a display template show the readable entry.
    /// </summary>
    public override string ToString() => Name;
}

/// <summary>
/// Activity/audit log (مركز النشاط): a searchable, date- and user-filterable view over
/// the audit trail, plus an export of the listed rows.
/// </summary>
public sealed partial class AuditLogViewModel : ViewModelBase, IPageViewModel
{
    private readonly IAuditService audit;
    private readonly IUserService users;
    private readonly ExportHelper export;

    [ObservableProperty]
    private DateTime? _from;

    [ObservableProperty]
    private DateTime? _to;

    [ObservableProperty]
    private string _search;

    [ObservableProperty]
    private UserFilterOption _selectedUser;

    [ObservableProperty]
    private int _count;

    public AuditLogViewModel(UiContext ui, IAuditService audit, IUserService users, ExportHelper export)
        : base(ui)
    {
        this.audit = audit;
        this.users = users;
        this.export = export;
        Entries = [];
        UserOptions = [];
        // The default window covers the last 30 days up to today.
        _from = DateTime.Today.AddDays(-30);
        _to = DateTime.Today;
        _search = string.Empty;
    }

    public string Title => T("Nav_Audit");

    public ObservableCollection<AuditRowViewModel> Entries { get; }

    public ObservableCollection<UserFilterOption> UserOptions { get; }

    public Task LoadAsync() => RunAsync(async () =>
    {
        UserOptions.Clear();
        // This entry sits at index 0 with a null Id, so selecting UserOptions[0] means no user
        // filter.
        UserOptions.Add(new UserFilterOption(null, T("Audit_AllUsers")));
        foreach (var user in await users.GetUsersAsync())
        {
            UserOptions.Add(new UserFilterOption(user.Id, user.FullName + " (" + user.Username + ")"));
        }

        SelectedUser = UserOptions[0];
        await QueryAsync();
    });

    private async Task QueryAsync()
    {
        // Before load, SelectedUser can be null, and the query then runs with a null user id, the
        // same as "all users".
        var rows = await audit.QueryAsync(From, To, Search, SelectedUser?.Id);
        Entries.Clear();
        // Only the first 2000 rows are listed, while Count takes the full total. For example, 3500
        // matches list 2000 rows and Count reads 3500.
        foreach (var entry in rows.Take(2000))
        {
            Entries.Add(new AuditRowViewModel(entry, ActionText(entry.Action)));
        }

        Count = rows.Count;
    }

    /// <summary>
    /// Friendly action label: an audit code maps to a localised label when one exists,
    /// otherwise the code itself is shown.
    /// </summary>
    private string ActionText(string code)
    {
        // For code "Login" the key is "AuditAction_Login". If T returns the key unchanged, that
        // counts as having no label, and "Login" is shown.
        var key = "AuditAction_" + code;
        var value = T(key);
        return value == key ? code : value;
    }

    [RelayCommand]
    private Task ApplyFilterAsync() => RunAsync(async () =>
    {
        // Invalid input ends the command without querying, so the rows already listed stay.
        if (HasInvalidInput(null))
        {
            return;
        }

        await QueryAsync();
    });

    [RelayCommand]
    private Task ResetFilterAsync() => RunAsync(async () =>
    {
        From = DateTime.Today.AddDays(-30);
        To = DateTime.Today;
        Search = string.Empty;
        // FirstOrDefault rather than an index, so a reset before load, with an empty list, gives
        // null and queries all users.
        SelectedUser = UserOptions.FirstOrDefault();
        await QueryAsync();
    });

    [RelayCommand]
    private Task ExportAsync() => RunAsync(async () =>
    {
        var columns = new[]
        {
            new ExportColumn(T("Audit_Time")),
            new ExportColumn(T("Audit_User")),
            new ExportColumn(T("Audit_Action")),
            new ExportColumn(T("Audit_Area")),
            new ExportColumn(T("Audit_Details")),
        };

        // Rows come from Entries, so the export holds at most the 2000 listed rows and the
        // localised action label, not the raw code. Each row's value order matches the column
        // order above.
        await export.ExportAsync(
            T("Nav_Audit"),
            "BRINOMEX-activity",
            columns,
            Entries.Select(e => (object[])[e.Time, e.Username, e.Action, e.Area, e.Details]).ToList());
    });
}
