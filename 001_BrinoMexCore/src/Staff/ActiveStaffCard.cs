/*
 * Supplies the dashboard staff card. ComputeAsync loads all staff, keeps the active, non-archived
 * members, and reports their count with a localized detail line giving how many have a bar
 * registration number.
 */
using BrinoMex.Core.Abstractions;
using BrinoMex.Core.Dashboard;
using BrinoMex.Core.Staff;

namespace BrinoMex.Core.Staff;

/// <summary>Dashboard card: active staff count, with the share
/// that already has a bar registration number as detail.</summary>
public sealed class ActiveStaffCard(IRepository<StaffMember> staff, ITextProvider text) : IDashboardCardProvider
{
    public string Key => "staff.active";
    public string TitleAr => "المحامون والموظفون";
    public string TitleEn => "Lawyers & Staff";
    public string Icon => "\uE77B";
    public string ModuleKey => "staff";
    public string? RequiredPermission => null;

    public async Task<DashboardCardValue> ComputeAsync(CancellationToken ct = default)
    {
        var all = (await staff.GetAllAsync(ct)).Where(s => s.IsActive && !s.IsArchived).ToList();
        // Blank or whitespace bar numbers don't count. For example, 10 active members with 7
        // registered give the value "10" and a detail line formatted with 7.
        var registered = all.Count(s => !string.IsNullOrWhiteSpace(s.BarRegistrationNo));

        return new DashboardCardValue(all.Count.ToString(), text.Format("Card_StaffDetail", registered));
    }
}
