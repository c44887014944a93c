/*
 * Fixed list of the seventeen screens in sidebar order, with Find looking a screen up by key.
 */
namespace BrinoMex.Core.Modules;

/// <summary>
/// الوحدات الرئيسية السبع عشرة.
/// </summary>
public static class ModuleCatalog
{
    /// <summary>
    /// DefaultOrder runs 1 to 17 in list order; positional trailing arguments map to
    /// SupportsCustomFields then HasEditPermissions, so calendar's false, false turns off both
    /// while templates keeps edit permissions. Dashboard, calendar, reports, audit and backup have
    /// HasEditPermissions false.
    /// </summary>
    public static IReadOnlyList<ModuleDefinition> All { get; } =
    [
        new("dashboard", "لوحة التحكم", "Dashboard", "\uE80F", 1, SupportsCustomFields: false, HasEditPermissions: false),
        new("clients", "العملاء", "Clients", "\uE716", 2, SupportsCustomFields: true),
        new("cases", "القضايا", "Cases", "\uE8B7", 3, SupportsCustomFields: true),
        new("courts", "المحاكم والدوائر", "Courts & Circuits", "\uE825", 4, SupportsCustomFields: false),
        new("sessions", "الجلسات", "Sessions", "\uE916", 5, SupportsCustomFields: true),
        new("calendar", "التقويم", "Calendar", "\uE787", 6, false, false),
        new("documents", "المستندات", "Documents", "\uE8A5", 7, true),
        new("contracts", "العقود", "Contracts", "\uE8F1", 8, true),
        new("tasks", "المهام", "Tasks", "\uE73A", 9, true),
        new("invoices", "الفواتير", "Invoices", "\uE7BF", 10, true),
        new("payments", "المدفوعات", "Payments", "\uE8C7", 11, true),
        new("expenses", "المصروفات", "Expenses", "\uE8EF", 12, true),
        new("staff", "المحامون والموظفون", "Lawyers & Staff", "\uE77B", 13, true),
        new("templates", "القوالب", "Templates", "\uE7C3", 14, false, true),
        new("reports", "التقارير", "Reports", "\uE9F9", 15, false, false),
        new("audit", "سجل النشاط", "Activity Log", "\uE81C", 16, false, false),
        new("backup", "النسخ الاحتياطي", "Backup", "\uE74E", 17, false, false)
    ];

    /// <summary>
    /// Case-sensitive exact match on the lowercase keys, so Find("Clients") returns null, as does
    /// any unknown key.
    /// </summary>
    public static ModuleDefinition? Find(string key) => All.FirstOrDefault(m => m.Key == key);
}
