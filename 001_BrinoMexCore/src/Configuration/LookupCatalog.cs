/*
 * Describes the configurable lists in a fixed order grouped by module, and answers two questions
 * about them: which definition a key names, and which lists depend on a given one. Get throws on
 * an unknown key, while ChildrenOf answers an unknown key with nothing, as
 * DefaultConfiguration.For does. Dependencies are declared by key on the child list only. Finding
 * a list's children therefore means scanning All and checking both parent keys.
 */
namespace BrinoMex.Core.Configuration;

/// <summary>
/// One user-editable list: a stable key, the Arabic and English names, the module it
/// belongs to, its optional parent lists, and the two flags that distinguish the lists that
/// are not plain code/name pairs.
/// </summary>
public sealed record LookupListDefinition(
    string Key,
    string NameAr,
    string NameEn,
    string ModuleKey,
    string? ParentListKey = null,
    string? SecondaryParentListKey = null,
    bool SupportsFinalFlag = false,
    bool SupportsColor = false)
{
    /// <summary>The list's name in the UI's language.</summary>
    public string DisplayName(bool arabic) => arabic ? NameAr : NameEn;
}

/// <summary>
/// The configurable lists, grouped by module.
///
/// <para>
/// <c>Courts</c> depends on <c>CourtTypes</c> and, as its second parent, on
/// <c>LitigationDegrees</c>; <c>Circuits</c> depends on <c>Courts</c>.
/// </para>
/// </summary>
public static class LookupCatalog
{
    /// <summary>
    /// Kept in declaration order with each key once, so Get's first match is the only match. The
    /// only dependent lists are Courts, with CourtTypes as parent and LitigationDegrees as second
    /// parent, and Circuits, under Courts. So ChildrenOf("LitigationDegrees") yields Courts through
    /// the second parent, ChildrenOf("Courts") yields Circuits, and ChildrenOf("Circuits") or an
    /// unknown key yields nothing. SupportsFinalFlag is set on the two status lists, and
    /// SupportsColor on those two plus TaskPriorities, matching the rows in DefaultConfiguration
    /// that carry final flags and colours.
    /// </summary>
    public static IReadOnlyList<LookupListDefinition> All { get; } = new List<LookupListDefinition>
    {
        // ---- cases ---------------------------------------------------------
        new("CaseTypes", "أنواع القضايا", "Case Types", "cases"),
        new("CaseStatuses", "حالات القضايا", "Case Statuses", "cases",
            SupportsFinalFlag: true, SupportsColor: true),
        new("PartyRoles", "صفات الأطراف", "Party Roles", "cases"),

        // ---- courts --------------------------------------------------------
        new("LitigationDegrees", "درجات التقاضي", "Litigation Degrees", "courts"),
        new("CourtTypes", "أنواع المحاكم", "Court Types", "courts"),
        new("Courts", "المحاكم", "Courts", "courts",
            ParentListKey: "CourtTypes", SecondaryParentListKey: "LitigationDegrees"),
        new("Circuits", "الدوائر", "Circuits", "courts", ParentListKey: "Courts"),

        // ---- sessions ------------------------------------------------------
        new("SessionTypes", "أنواع الجلسات", "Session Types", "sessions"),

        // ---- documents -----------------------------------------------------
        new("DocumentTypes", "أنواع المستندات", "Document Types", "documents"),

        // ---- contracts -----------------------------------------------------
        new("ContractTypes", "أنواع العقود", "Contract Types", "contracts"),

        // ---- tasks ---------------------------------------------------------
        new("TaskTypes", "أنواع المهام", "Task Types", "tasks"),
        new("TaskPriorities", "أولويات المهام", "Task Priorities", "tasks",
            SupportsColor: true, SupportsFinalFlag: false),
        new("TaskStatuses", "حالات المهام", "Task Statuses", "tasks",
            SupportsFinalFlag: true, SupportsColor: true),

        // ---- expenses -------------------------------------------------------
        new("ExpenseCategories", "تصنيفات المصروفات", "Expense Categories", "expenses"),

        // ---- invoices -------------------------------------------------------
        new("InvoiceCategories", "تصنيفات الفواتير", "Invoice Categories", "invoices"),

        // ---- payments -------------------------------------------------------
        new("PaymentMethods", "طرق الدفع", "Payment Methods", "payments"),

        // ---- clients --------------------------------------------------------
        // A POA *type*, not a Power-of-Attorney *document*.
        new("PoaTypes", "أنواع الوكالات", "Power of Attorney Types", "clients"),

        // ---- staff ----------------------------------------------------------
        new("JobTitles", "المسميات الوظيفية", "Job Titles", "staff"),
    };

    /// <summary>Looks a list up by key; <c>ArgumentException</c> for an unknown one, because a
    /// caller that asked for an unknown list is a bug, not a state to handle.</summary>
    public static LookupListDefinition Get(string key)
        => All.FirstOrDefault(d => d.Key == key)
           ?? throw new ArgumentException($"Unknown lookup list '{key}'", nameof(key));

    /// <summary>
    /// The lists whose parent is <paramref name="key"/>, by either dependency.
    /// </summary>
    public static IEnumerable<LookupListDefinition> ChildrenOf(string key)
        => All.Where(d => d.ParentListKey == key || d.SecondaryParentListKey == key);
}
