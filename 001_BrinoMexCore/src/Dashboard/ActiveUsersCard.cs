/*
 * Shows how many users are active out of all users. It reads every user through the repository and
 * counts in memory, and puts the total into the localized detail line.
 */
using BrinoMex.Core.Abstractions;
using BrinoMex.Core.Security;

namespace BrinoMex.Core.Dashboard;

/// <summary>
/// بطاقة عدد المستخدمين النشطين من إجمالي المستخدمين.
/// </summary>
public sealed class ActiveUsersCard : IDashboardCardProvider
{
    private readonly IRepository<User> _users;
    private readonly ITextProvider _text;

    public ActiveUsersCard(IRepository<User> users, ITextProvider text)
    {
        _users = users;
        _text = text;
    }

    public string Key => "system.active_users";
    public string TitleAr => "المستخدمون النشطون";
    public string TitleEn => "Active Users";
    public string Icon => "\uE716";
    public string ModuleKey => "dashboard";

    // بطاقة إدارة تكشف عدد المستخدمين — لا يراها من لا يملك صلاحية إدارة المستخدمين.
    public string? RequiredPermission => "users.manage";

    public async Task<DashboardCardValue> ComputeAsync(CancellationToken ct = default)
    {
        // The whole user list is loaded on each computation. An empty list yields 0 active out of
        // 0.
        var users = await _users.GetAllAsync(ct);
        var active = users.Count(u => u.IsActive);
        return new DashboardCardValue(active.ToString(), _text.Format("Card_OfTotal", users.Count));
    }
}
