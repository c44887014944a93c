/*
 * Defines the value a dashboard card displays, and a card that counts today's audit entries,
 * taking the count from the audit service and a localized detail line from the text provider.
 */
using BrinoMex.Core.Abstractions;

namespace BrinoMex.Core.Dashboard;

/// <summary>
/// قيمة بطاقة من بطاقات لوحة المعلومات، مع شرحٍ قصيرٍ تحته عند توفّره.
/// </summary>
/// <param name="Value">القيمة نصاً كما تعرضها البطاقة.</param>
/// <param name="Detail">شرحٌ قصير تحت القيمة، أو فارغٌ إن لم يوجد.</param>
public sealed record DashboardCardValue(string Value, string? Detail = null);

/// <summary>
/// بطاقة عدد عمليات اليوم في سجل التدقيق.
/// </summary>
public sealed class TodayActivityCard : IDashboardCardProvider
{
    private readonly BrinoMex.Core.Audit.IAuditService _audit;
    private readonly ITextProvider _text;

    public TodayActivityCard(BrinoMex.Core.Audit.IAuditService audit, ITextProvider text)
    {
        _audit = audit;
        _text = text;
    }

    public string Key => "audit.today";
    public string TitleAr => "عمليات اليوم";
    public string TitleEn => "Today's Activity";
    public string Icon => "\uE81C";
    public string ModuleKey => "audit";
    public string? RequiredPermission => null;

    public async Task<DashboardCardValue> ComputeAsync(CancellationToken ct = default)
    {
        var count = await _audit.CountTodayAsync();
        // The count is formatted with the current culture, and the same Card_AuditDetail text is
        // shown whatever the count, including zero.
        return new DashboardCardValue(count.ToString(), _text.Get("Card_AuditDetail"));
    }
}
