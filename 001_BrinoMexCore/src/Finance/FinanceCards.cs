/*
 * Two dashboard cards for contracts, each building a value and a subtitle when asked. One counts
 * active contracts whose end date falls within a fixed window from today. The other counts due,
 * unpaid instalments and totals what is left on them. Days is public and
 * ExpiringContractsNotifications also reads it, so changing it moves the card and the alert
 * together.
 */
using BrinoMex.Core.Abstractions;
using BrinoMex.Core.Dashboard;

namespace BrinoMex.Core.Finance;

/// <summary>عدد العقود التي تنتهي خلال 30 يوماً (سارية).</summary>
public sealed class ExpiringContractsCard : IDashboardCardProvider
{
    private readonly IContractService _contracts;
    private readonly ITextProvider _text;

    /// <summary>إنشاء البطاقة.</summary>
    public ExpiringContractsCard(IContractService contracts, ITextProvider text)
    {
        _contracts = contracts;
        _text = text;
    }

    /// <inheritdoc />
    public string Key => "contracts.expiring";

    /// <inheritdoc />
    public string TitleAr => "عقود تنتهي قريباً";

    /// <inheritdoc />
    public string TitleEn => "Contracts Expiring Soon";

    /// <inheritdoc />
    public string Icon => "\uE8A1";

    /// <inheritdoc />
    public string ModuleKey => "contracts";

    /// <inheritdoc />
    public string? RequiredPermission => null;

    /// <summary>المدة بالأيام.</summary>
    public const int Days = 30;

    /// <inheritdoc />
    public async Task<DashboardCardValue> ComputeAsync(CancellationToken ct = default)
    {
        // The limit is today plus 30 days at midnight, and end.Date is compared against it, so a
        // contract ending exactly on that day is counted.
        var limit = DateTime.Today.AddDays(Days);
        var all = await _contracts.SearchAsync(new ContractQuery { Status = ContractStatus.Active });
        // Contracts with no end date are skipped. The test has only an upper bound, so any active
        // contract whose end date is on or before the limit is counted.
        var count = all.Count(c => c.Contract.EndDate is { } end && end.Date <= limit);
        return new DashboardCardValue(count.ToString(), _text.Format("Card_WithinDays", Days));
    }
}

/// <summary>عدد دفعات العقود المستحقة غير المسدَّدة (المستحقة اليوم وما قبله).</summary>
public sealed class DueInstallmentsCard : IDashboardCardProvider
{
    private readonly IContractService _contracts;
    private readonly ITextProvider _text;

    /// <summary>إنشاء البطاقة.</summary>
    public DueInstallmentsCard(IContractService contracts, ITextProvider text)
    {
        _contracts = contracts;
        _text = text;
    }

    /// <inheritdoc />
    public string Key => "contracts.due_installments";

    /// <inheritdoc />
    public string TitleAr => "دفعات عقود مستحقة";

    /// <inheritdoc />
    public string TitleEn => "Contract Installments Due";

    /// <inheritdoc />
    public string Icon => "\uE8C7";

    /// <inheritdoc />
    public string ModuleKey => "contracts";

    /// <inheritdoc />
    public string? RequiredPermission => null;

    /// <inheritdoc />
    public async Task<DashboardCardValue> ComputeAsync(CancellationToken ct = default)
    {
        // Unlike the expiring card, no status filter is set, so instalments come from whatever
        // contracts the default query returns.
        var all = await _contracts.SearchAsync(new ContractQuery());
        var due = all.SelectMany(c => c.Installments)
            .Where(i => i.Installment.DueDate.Date <= DateTime.Today
                && i.Status is InstallmentStatus.Pending or InstallmentStatus.Overdue or InstallmentStatus.PartiallyPaid).ToList();
        return new DashboardCardValue(due.Count.ToString(), _text.Format("Card_AmountKwd", Money.Format(due.Sum(i => i.Remaining))));
    }
}
