/*
 * A dashboard card that totals the expenses in the current calendar month, showing the amount as
 * the value and the expense count as the subtitle.
 */
using BrinoMex.Core.Abstractions;
using BrinoMex.Core.Dashboard;

namespace BrinoMex.Core.Finance;

/// <summary>مجموع مصروفات الشهر الحالي وعددها.</summary>
public sealed class MonthExpensesCard : IDashboardCardProvider
{
    private readonly IExpenseService _expenses;
    private readonly ITextProvider _text;

    /// <summary>إنشاء البطاقة.</summary>
    public MonthExpensesCard(IExpenseService expenses, ITextProvider text)
    {
        _expenses = expenses;
        _text = text;
    }

    /// <inheritdoc />
    public string Key => "expenses.month";

    /// <inheritdoc />
    public string TitleAr => "مصروفات الشهر";

    /// <inheritdoc />
    public string TitleEn => "Expenses This Month";

    /// <inheritdoc />
    public string Icon => "\uE8C7";

    /// <inheritdoc />
    public string ModuleKey => "expenses";

    /// <inheritdoc />
    public string? RequiredPermission => null;

    /// <inheritdoc />
    public async Task<DashboardCardValue> ComputeAsync(CancellationToken ct = default)
    {
        // This uses the same month window as the collections card: To is found by going one month
        // forward from the first and one day back, so a 31-day month ends on day 31.
        var first = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        // No cancellation flag is set here, so the query's own defaults decide which expenses are
        // included.
        var list = await _expenses.SearchAsync(new ExpenseQuery { From = first, To = first.AddMonths(1).AddDays(-1) });
        return new DashboardCardValue(Money.Format(list.Sum(e => e.Expense.Amount)), _text.Format("Card_ExpenseCount", list.Count));
    }
}
