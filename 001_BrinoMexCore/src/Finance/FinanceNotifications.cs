/*
 * Produces per-user alerts for overdue invoices, due contract instalments and contracts nearing
 * their end date. Each generator returns without posting if its module is unavailable or view
 * permission is denied, then queries the matching service and posts through AddOnceAsync. The
 * overdue and instalment alerts fold everything into one summary keyed by today's date. The
 * expiring alert posts one entry per contract, keyed by contract id and end date.
 */
using BrinoMex.Core.Abstractions;
using BrinoMex.Core.Clients;
using BrinoMex.Core.Modules;
using BrinoMex.Core.Notifications;
using BrinoMex.Core.Security;

namespace BrinoMex.Core.Finance;

/// <summary>تنبيه الفواتير المتأخرة.</summary>
public sealed class OverdueInvoicesNotifications : INotificationGenerator
{
    private readonly IInvoiceService _invoices;
    private readonly IAuthorizationService _authz;
    private readonly IModuleService _modules;
    private readonly ITextProvider _text;

    /// <summary>إنشاء المولّد.</summary>
    public OverdueInvoicesNotifications(IInvoiceService invoices, IAuthorizationService authz, IModuleService modules, ITextProvider text)
    {
        _invoices = invoices;
        _authz = authz;
        _modules = modules;
        _text = text;
    }

    /// <inheritdoc />
    public async Task GenerateAsync(CurrentUserInfo user, INotificationService notifications)
    {
        // The permission check does not use the user argument; it asks _authz directly.
        if (!_modules.IsAvailable("invoices") || !_authz.Can("invoices", "view")) return;
        var overdue = await _invoices.SearchAsync(new InvoiceQuery { OverdueOnly = true });
        if (overdue.Count == 0) return;

        // The body lists at most five invoice numbers, each with its remaining amount, while the
        // title carries the full count and total.
        var names = string.Join("، ", overdue.Take(5).Select(e => e.Invoice.Number + " (" + Money.Format(e.Remaining) + ")"));
        // The key embeds today's date as yyyyMMdd, so there is one summary key per user per day.
        // The linked id is set only when exactly one invoice is overdue; otherwise it is null.
        await notifications.AddOnceAsync(user.User.Id, $"invoices-overdue:{DateTime.Today:yyyyMMdd}", _text.Format("Notif_InvoicesOverdueTitle", overdue.Count, Money.Format(overdue.Sum(e => e.Remaining))), names, NotificationSeverity.Warning, "invoices", overdue.Count == 1 ? overdue[0].Invoice.Id : null);
    }
}

/// <summary>تنبيه استحقاق دفعات العقود.</summary>
public sealed class DueInstallmentsNotifications : INotificationGenerator
{
    private readonly IContractService _contracts;
    private readonly IAuthorizationService _authz;
    private readonly IModuleService _modules;
    private readonly ITextProvider _text;

    /// <summary>إنشاء المولّد.</summary>
    public DueInstallmentsNotifications(IContractService contracts, IAuthorizationService authz, IModuleService modules, ITextProvider text)
    {
        _contracts = contracts;
        _authz = authz;
        _modules = modules;
        _text = text;
    }

    /// <inheritdoc />
    public async Task GenerateAsync(CurrentUserInfo user, INotificationService notifications)
    {
        if (!_modules.IsAvailable("contracts") || !_authz.Can("contracts", "view")) return;
        // All contracts are fetched with no status filter, the same as in DueInstallmentsCard, so
        // the alert and the card use the same due rule: unpaid or partly paid, with a due date
        // on or before today.
        var all = await _contracts.SearchAsync(new ContractQuery());
        // Each due instalment is paired with its contract so the body can show the contract
        // number. A contract with three due instalments therefore appears three times in the count
        // and the list.
        var due = all.SelectMany(c => c.Installments.Where(i => i.Status is InstallmentStatus.Pending or InstallmentStatus.Overdue or InstallmentStatus.PartiallyPaid && i.Installment.DueDate.Date <= DateTime.Today).Select(i => (c.Contract, i))).ToList();
        if (due.Count == 0) return;

        var names = string.Join("، ", due.Take(5).Select(d => d.Contract.Number + " (" + Money.Format(d.i.Remaining) + ")"));
        // The link is set when every due instalment belongs to one contract. For example, three
        // due instalments on the same contract still link to that contract.
        var ids = due.Select(d => d.Contract.Id).Distinct().ToList();
        await notifications.AddOnceAsync(user.User.Id, $"installments-due:{DateTime.Today:yyyyMMdd}", _text.Format("Notif_InstallmentsDueTitle", due.Count, Money.Format(due.Sum(d => d.i.Remaining))), names, NotificationSeverity.Warning, "contracts", ids.Count == 1 ? ids[0] : null);
    }
}

/// <summary>تنبيه العقود التي تنتهي خلال 30 يوماً.</summary>
public sealed class ExpiringContractsNotifications : INotificationGenerator
{
    private readonly IContractService _contracts;
    private readonly IClientService _clients;
    private readonly IAuthorizationService _authz;
    private readonly IModuleService _modules;
    private readonly ITextProvider _text;

    /// <summary>إنشاء المولّد.</summary>
    public ExpiringContractsNotifications(IContractService contracts, IClientService clients, IAuthorizationService authz, IModuleService modules, ITextProvider text)
    {
        _contracts = contracts;
        _clients = clients;
        _authz = authz;
        _modules = modules;
        _text = text;
    }

    /// <inheritdoc />
    public async Task GenerateAsync(CurrentUserInfo user, INotificationService notifications)
    {
        if (!_modules.IsAvailable("contracts") || !_authz.Can("contracts", "view")) return;
        // This reuses the card's Days so the alert and the card cover the same window.
        var limit = DateTime.Today.AddDays(ExpiringContractsCard.Days);
        // Client names are loaded once as a map. A contract whose client id is not in the map
        // shows an empty name rather than failing.
        var names = await _clients.GetNamesAsync();
        var all = await _contracts.SearchAsync(new ContractQuery { Status = ContractStatus.Active });

        foreach (var entry in all.Where(c => c.Contract.EndDate is { } end && end.Date <= limit))
        {
            // The null-forgiving access holds because the Where clause lets through only contracts
            // that have an end date.
            var endDate = entry.Contract.EndDate!.Value;
            // The key contains both the contract id and the end date, so a changed end date yields
            // a new key and a new alert for that contract. Each alert has Info severity and links
            // to its contract's id.
            await notifications.AddOnceAsync(user.User.Id, $"contract-expiring:{entry.Contract.Id}:{endDate:yyyyMMdd}",
                _text.Get("Notif_ContractExpiringTitle"), _text.Format("Notif_ContractExpiringBody", entry.Contract.Number, names.GetValueOrDefault(entry.Contract.ClientId, ""), endDate.ToString("dd/MM/yyyy")),
                NotificationSeverity.Info, "contracts", entry.Contract.Id);
        }
    }
}
