/*
 * Supplies the seed rows for each configurable list as DefaultLookup values, chosen by an exact
 * string switch on the list key. Three kinds of private builder fix the shape of a row. S leaves
 * parent, final flag and colour unset, and S4 adds one or two parent codes. Colored adds a colour,
 * and Final4 adds a colour and marks the row final. Parents are named by their code in the parent
 * list, never by id, so whatever consumes these rows has to match the codes against that list's
 * rows.
 */
namespace BrinoMex.Core.Configuration;

/// <summary>
/// The default rows of every configurable list, keyed by the list's key. Each row has a
/// stable code, an Arabic and an English label and, where the list needs them, a parent
/// code, a second parent code, a final flag and a colour. An unknown key yields no rows.
/// </summary>
public static class DefaultConfiguration
{
    /// <summary>A plain code/name row with no dependency, final flag or colour.</summary>
    private static DefaultLookup S(string code, string ar, string en)
        => new(code, ar, en);

    /// <summary>
    /// Builds a row that depends on other lists: p is the code of a row in the parent list, and sp,
    /// when given, is the code of a row in the second parent list. Codes are unique only within one
    /// list, so the same text can name different rows. For example, appeal_court passes appeal
    /// twice: once for the CourtTypes row appeal as its parent, and once for the LitigationDegrees
    /// row appeal as its second parent. Circuits omit sp, so general_civil depends only on
    /// general_court.
    /// </summary>
    private static DefaultLookup S4(string code, string ar, string en, string? p, string? sp = null)
        => new(code, ar, en, p, sp);

    /// <summary>A value rendered in a chosen colour — a Status or a Priority, never a black chip.</summary>
    private static DefaultLookup Colored(string code, string ar, string en, string color)
        => new(code, ar, en, null, null, IsFinal: false, Color: color);

    /// <summary>
    /// Matches the key exactly and case-sensitively. Any other key, including a wrong-cased one,
    /// falls to the discard arm and gets an empty array rather than the ArgumentException that
    /// LookupCatalog.Get throws. Each matching call builds a fresh list from its collection
    /// expression. Within a list the codes stay distinct even where labels repeat, as with the
    /// three Commercial Circuit rows. Coloured rows appear only in CaseStatuses, TaskPriorities and
    /// TaskStatuses, and final rows only in the two status lists. These are the same lists that
    /// LookupCatalog flags with SupportsColor and SupportsFinalFlag.
    /// </summary>
    public static IReadOnlyList<DefaultLookup> For(string listKey) => listKey switch
    {
        "CaseTypes" =>
        [
            S("commercial", "تجارية", "Commercial"),
            S("civil", "مدنية", "Civil"),
            S("labor", "عمالية", "Labor"),
            S("rent", "إيجارات", "Rent"),
            S("personal_status", "أحوال شخصية", "Personal Status"),
            S("family", "أسرية", "Family"),
            S("criminal", "جزائية", "Criminal"),
            S("administrative", "إدارية", "Administrative"),
            S("inheritance", "تركات", "Inheritance"),
            S("other", "أخرى", "Other"),
        ],

        "CaseStatuses" =>
        [
            Colored("new", "جديدة", "New", "#2563EB"),
            Colored("open", "مفتوحة", "Open", "#0E7490"),
            Colored("in_progress", "قيد المتابعة", "In Progress", "#7C3AED"),
            Colored("postponed", "مؤجلة", "Postponed", "#B45309"),
            Colored("awaiting_judgment", "بانتظار الحكم", "Awaiting Judgment", "#9D174D"),
            Colored("appeal", "للاستئناف", "For Appeal", "#1D4ED8"),
            Colored("cassation", "للتمييز", "For Cassation", "#1E3A8A"),
            Final4("closed", "مغلقة", "Closed", "#4B5563"),
            Final4("archived", "محفوظة", "Archived", "#6B7280"),
        ],

        "LitigationDegrees" =>
        [
            S("first", "أول درجة", "First Instance"),
            S("appeal", "الاستئناف", "Appeal"),
            S("cassation", "التمييز", "Cassation"),
        ],

        "CourtTypes" =>
        [
            S("general", "المحكمة الكلية", "Court of First Instance"),
            S("summary", "المحكمة الجزئية", "Summary Court"),
            S("family", "محكمة الأسرة", "Family Court"),
            S("appeal", "محكمة الاستئناف", "Court of Appeal"),
            S("cassation", "محكمة التمييز", "Court of Cassation"),
        ],

        "Courts" =>
        [
            S4("general_court", "المحكمة الكلية", "Court of First Instance", "general", "first"),
            S4("appeal_court", "محكمة الاستئناف", "Court of Appeal", "appeal", "appeal"),
            S4("cassation_court", "محكمة التمييز", "Court of Cassation", "cassation", "cassation"),
        ],

        "Circuits" =>
        [
            S4("general_commercial", "الدائرة التجارية", "Commercial Circuit", "general_court"),
            S4("general_civil", "الدائرة المدنية", "Civil Circuit", "general_court"),
            S4("general_labor", "الدائرة العمالية", "Labor Circuit", "general_court"),
            S4("appeal_commercial", "الدائرة التجارية", "Commercial Circuit", "appeal_court"),
            S4("cassation_commercial", "الدائرة التجارية", "Commercial Circuit", "cassation_court"),
        ],

        "SessionTypes" =>
        [
            S("pleading", "جلسة مرافعة", "Pleading Session"),
            S("adjournment", "جلسة تأجيل", "Adjournment Session"),
            S("judgment", "جلسة حكم", "Judgment Session"),
            S("investigation", "جلسة تحقيق", "Investigation Session"),
            S("hearing", "جلسة نظر", "Hearing Session"),
            S("other", "أخرى", "Other"),
        ],

        "DocumentTypes" =>
        [
            S("statement_of_claim", "صحيفة دعوى", "Statement of Claim"),
            S("memorandum", "مذكرة", "Memorandum"),
            S("judgment", "حكم", "Judgment"),
            S("contract", "عقد", "Contract"),
            S("power_of_attorney", "وكالة", "Power of Attorney"),
            S("notice", "إنذار", "Legal Notice"),
            S("letter", "خطاب", "Letter"),
            S("official", "مستند رسمي", "Official Document"),
            S("other", "مستند آخر", "Other Document"),
        ],

        "ContractTypes" =>
        [
            S("fees", "عقد أتعاب", "Fees Agreement"),
            S("consultation", "عقد استشارة", "Consultation Agreement"),
            S("legal_services", "عقد خدمات قانونية", "Legal Services Agreement"),
            S("other", "عقد آخر", "Other Contract"),
        ],

        "TaskTypes" =>
        [
            S("court_follow_up", "متابعة محكمة", "Court Follow-up"),
            S("drafting", "صياغة", "Drafting"),
            S("client_meeting", "اجتماع عميل", "Client Meeting"),
            S("government", "مراجعة جهة حكومية", "Government Errand"),
            S("other", "أخرى", "Other"),
        ],

        "TaskPriorities" =>
        [
            Colored("low", "منخفضة", "Low", "#6B7280"),
            Colored("medium", "متوسطة", "Medium", "#2563EB"),
            Colored("high", "عالية", "High", "#B45309"),
            Colored("urgent", "عاجلة", "Urgent", "#B91C1C"),
        ],

        "TaskStatuses" =>
        [
            Colored("new", "جديدة", "New", "#2563EB"),
            Colored("in_progress", "قيد التنفيذ", "In Progress", "#7C3AED"),
            Final4("completed", "مكتملة", "Completed", "#15803D"),
            Colored("overdue", "متأخرة", "Overdue", "#B91C1C"),
            Final4("cancelled", "ملغاة", "Cancelled", "#6B7280"),
        ],

        "ExpenseCategories" =>
        [
            S("court_fees", "رسوم المحاكم", "Court Fees"),
            S("government_fees", "رسوم حكومية", "Government Fees"),
            S("translation", "ترجمة", "Translation"),
            S("delivery", "توصيل", "Delivery"),
            S("copying", "تصوير", "Copying"),
            S("announcement", "إعلان", "Announcement"),
            S("office", "مصروفات مكتبية", "Office Expenses"),
            S("other", "أخرى", "Other"),
        ],

        "InvoiceCategories" =>
        [
            S("professional_fees", "أتعاب مهنية", "Professional Fees"),
            S("consultation", "استشارات", "Consultations"),
            S("reimbursement", "مصروفات مستردة", "Reimbursable Expenses"),
            S("other", "أخرى", "Other"),
        ],

        "PaymentMethods" =>
        [
            S("cash", "نقدي", "Cash"),
            S("bank_transfer", "تحويل بنكي", "Bank Transfer"),
            S("card", "بطاقة", "Card"),
            S("cheque", "شيك", "Cheque"),
            S("other", "أخرى", "Other"),
        ],

        "PartyRoles" =>
        [
            S("plaintiff", "مدعي", "Plaintiff"),
            S("defendant", "مدعى عليه", "Defendant"),
            S("accused", "متهم", "Accused"),
            S("victim", "مجني عليه", "Victim"),
            S("appellant", "مستأنف", "Appellant"),
            S("appellee", "مستأنف ضده", "Appellee"),
            S("challenger", "طاعن", "Challenger"),
            S("respondent", "مطعون ضده", "Respondent"),
            S("intervener", "خصم متدخل", "Intervener"),
        ],

        "JobTitles" =>
        [
            S("partner", "شريك", "Partner"),
            S("senior_lawyer", "محامٍ أول", "Senior Lawyer"),
            S("lawyer", "محامٍ", "Lawyer"),
            S("legal_researcher", "باحث قانوني", "Legal Researcher"),
            S("secretary", "سكرتير", "Secretary"),
            S("accountant", "محاسب", "Accountant"),
            S("clerk", "مندوب", "Clerk"),
        ],

        // A POA *type*, not a Power-of-Attorney *document*.
        "PoaTypes" =>
        [
            S("general", "وكالة عامة", "General POA"),
            S("special", "وكالة خاصة", "Special POA"),
            S("litigation", "وكالة بالخصومة", "Litigation POA"),
        ],

        _ => Array.Empty<DefaultLookup>(),
    };

    /// <summary>A final row with a colour — a terminal status such as <c>closed</c> or <c>completed</c>.</summary>
    private static DefaultLookup Final4(string code, string ar, string en, string color)
        => new(code, ar, en, null, null, IsFinal: true, Color: color);
}
