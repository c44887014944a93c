/*
 * A dashboard card that totals the receipts in the current calendar month, showing the amount as
 * the value and the receipt count as the subtitle.
 */
using BrinoMex.Core.Abstractions;
using BrinoMex.Core.Dashboard;

namespace BrinoMex.Core.Finance;

/// <summary>مجموع سندات القبض في الشهر الحالي وعددها.</summary>
public sealed class MonthCollectionsCard : IDashboardCardProvider
{
    private readonly IPaymentService _payments;
    private readonly ITextProvider _text;

    /// <summary>إنشاء البطاقة.</summary>
    public MonthCollectionsCard(IPaymentService payments, ITextProvider text)
    {
        _payments = payments;
        _text = text;
    }

    /// <inheritdoc />
    public string Key => "payments.month";

    /// <inheritdoc />
    public string TitleAr => "تحصيلات الشهر";

    /// <inheritdoc />
    public string TitleEn => "Collections This Month";

    /// <inheritdoc />
    public string Icon => "\uE8C7";

    /// <inheritdoc />
    public string ModuleKey => "payments";

    /// <inheritdoc />
    public string? RequiredPermission => null;

    /// <inheritdoc />
    public async Task<DashboardCardValue> ComputeAsync(CancellationToken ct = default)
    {
        // The range runs from the first of this month to the day before the first of next month.
        // For a 30-day month that is day 1 through day 30.
        var first = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        // Cancelled receipts are excluded explicitly, so they count toward neither the sum nor the
        // count.
        var list = await _payments.SearchAsync(new PaymentQuery { From = first, To = first.AddMonths(1).AddDays(-1), IncludeCancelled = false });
        return new DashboardCardValue(Money.Format(list.Sum(r => r.Amount)), _text.Format("Card_ReceiptCount", list.Count));
    }
}
