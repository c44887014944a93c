/*
 * Read-only calendar feed: each CalendarEventKind names one source of dated items, and
 * GetEventsAsync merges the requested kinds within a date range for one lawyer or all.
 * AvailableKinds limits which kinds a caller can offer.
 */
namespace BrinoMex.Core.Calendar;

public enum CalendarEventKind
{
    Session,
    TaskDue,
    PoaExpiry,
    ContractEnd,
    InstallmentDue
}

/// <summary>
/// يجمع أحداث التقويم من الجلسات والمهام والتوكيلات والعقود والأقساط.
/// لا يعدّل البيانات.
/// </summary>
public interface ICalendarService
{
    /// <summary>الأحداث ضمن النطاق (طرفيّاها شاملان). lawyerId الفارغ = كل المحامين.
    /// kinds الفارغة = كل الفئات.</summary>
    Task<IReadOnlyList<CalendarEvent>> GetEventsAsync(
        DateTime from, DateTime to, Guid? lawyerId, IReadOnlySet<CalendarEventKind> kinds);

    /// <summary>الفئات التي تأتَّت بياناتها فعلاً (الوحدة المثبَّتة؛ فئة بلا وحدتها لا تُعرض).</summary>
    IReadOnlyList<CalendarEventKind> AvailableKinds { get; }
}
