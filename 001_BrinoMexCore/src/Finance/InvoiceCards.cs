/*
 * Two dashboard cards over invoices. Each asks the invoice service for a filtered list, shows the
 * list's count as the value and the summed remaining amount as the subtitle. The unpaid card sets
 * OpenOnly and the overdue card sets OverdueOnly; which invoices match is decided by the service's
 * search, not here. Neither sets IncludeArchived, so both keep its default of false.
 */
using BrinoMex.Core.Abstractions;
using BrinoMex.Core.Dashboard;

namespace BrinoMex.Core.Finance;

/// <summary>عدد الفواتير غير المدفوعة ومجموع المتبقي.</summary>
public sealed class UnpaidInvoicesCard : IDashboardCardProvider
{
    private readonly IInvoiceService _invoices;
    private readonly ITextProvider _text;

    /// <summary>إنشاء البطاقة.</summary>
    public UnpaidInvoicesCard(IInvoiceService invoices, ITextProvider text)
    {
        _invoices = invoices;
        _text = text;
    }

    /// <inheritdoc />
    public string Key => "invoices.unpaid";

    /// <inheritdoc />
    public string TitleAr => "فواتير غير مدفوعة";

    /// <inheritdoc />
    public string TitleEn => "Unpaid Invoices";

    /// <inheritdoc />
    public string Icon => "\uE8C7";

    /// <inheritdoc />
    public string ModuleKey => "invoices";

    /// <inheritdoc />
    public string? RequiredPermission => null;

    /// <inheritdoc />
    public async Task<DashboardCardValue> ComputeAsync(CancellationToken ct = default)
    {
        // The count and the total come from the same list, so they always describe the same
        // invoices. An empty list shows 0 and a zero total.
        var list = await _invoices.SearchAsync(new InvoiceQuery { OpenOnly = true });
        return new DashboardCardValue(list.Count.ToString(), _text.Format("Card_AmountKwd", Money.Format(list.Sum(i => i.Remaining))));
    }
}

/// <summary>عدد الفواتير المتأخرة ومجموع المتبقي.</summary>
public sealed class OverdueInvoicesCard : IDashboardCardProvider
{
    private readonly IInvoiceService _invoices;
    private readonly ITextProvider _text;

    /// <summary>إنشاء البطاقة.</summary>
    public OverdueInvoicesCard(IInvoiceService invoices, ITextProvider text)
    {
        _invoices = invoices;
        _text = text;
    }

    /// <inheritdoc />
    public string Key => "invoices.overdue";

    /// <inheritdoc />
    public string TitleAr => "فواتير متأخرة";

    /// <inheritdoc />
    public string TitleEn => "Overdue Invoices";

    /// <inheritdoc />
    public string Icon => "\uE7BA";

    /// <inheritdoc />
    public string ModuleKey => "invoices";

    /// <inheritdoc />
    public string? RequiredPermission => null;

    /// <inheritdoc />
    public async Task<DashboardCardValue> ComputeAsync(CancellationToken ct = default)
    {
        // Whether an invoice is overdue is judged by the search; this card only counts and sums
        // what comes back.
        var list = await _invoices.SearchAsync(new InvoiceQuery { OverdueOnly = true });
        return new DashboardCardValue(list.Count.ToString(), _text.Format("Card_AmountKwd", Money.Format(list.Sum(i => i.Remaining))));
    }
}
