/*
 * Decides whether a client or a case may be archived by collecting readable blocker messages from
 * finance data. The client rule checks three things in order: live contracts, issued invoices with
 * money still owed, and positive credit. The case rule checks only owed invoices. Both get
 * per-invoice remaining amounts from the ledger and match them to invoices by id, so an invoice
 * missing from that map counts as settled. An empty list means finance raises no objection.
 */
using BrinoMex.Core.Abstractions;
using BrinoMex.Core.Clients;
using BrinoMex.Core.Common;

namespace BrinoMex.Core.Finance;

/// <summary>
/// مانع أرشفة الموكل: عقود سارية / فواتير غير مدفوعة / رصيد دائن غير مُسْنَد.
/// </summary>
public sealed class ClientFinanceRule : IArchiveRule<Client>
{
    private readonly IRepository<Contract> _contracts;
    private readonly IRepository<Invoice> _invoices;
    private readonly FinanceLedger _ledger;
    private readonly ITextProvider _text;

    /// <summary>إنشاء القاعدة المالية للموكل.</summary>
    public ClientFinanceRule(IRepository<Contract> contracts, IRepository<Invoice> invoices, FinanceLedger ledger, ITextProvider text)
    {
        _contracts = contracts;
        _invoices = invoices;
        _ledger = ledger;
        _text = text;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<string>> GetBlockersAsync(Client record)
    {
        var blockers = new List<string>();
        var today = DateTime.Today;

        // Archived contracts are dropped after the repository query, and so are contracts whose
        // status, computed for today, is not Active.
        var active = (await _contracts.FindAsync(c => c.ClientId == record.Id)).Where(c => !c.IsArchived && ContractService.StatusOf(c, today) == ContractStatus.Active).ToList();
        if (active.Count > 0)
            blockers.Add(_text.Format("Block_ClientActiveContracts", active.Count, string.Join("، ", active.Take(5).Select(c => c.Number))));

        // The remaining-amount map is fetched once and reused for every invoice lookup below.
        var remaining = await _ledger.RemainingByInvoiceAsync();
        var open = (await _invoices.FindAsync(i => i.ClientId == record.Id))
            .Where(i => i.State == InvoiceState.Issued && remaining.GetValueOrDefault(i.Id) > 0).ToList();
        if (open.Count > 0)
            blockers.Add(_text.Format("Block_ClientUnpaidInvoices", open.Count, Money.Format(open.Sum(i => remaining[i.Id]))));

        var credit = await _ledger.ClientCreditAsync(record.Id);
        // Only a positive credit blocks; a zero or negative credit adds no message.
        if (credit > 0)
            blockers.Add(_text.Format("Block_ClientCredit", Money.Format(credit)));

        return blockers;
    }
}

/// <summary>
/// مانع أرشفة القضية: فواتير غير مدفوعة مرتبطة بها.
/// </summary>
public sealed class CaseUnpaidInvoicesRule : IArchiveRule<Cases.Case>
{
    private readonly IRepository<Invoice> _invoices;
    private readonly FinanceLedger _ledger;
    private readonly ITextProvider _text;

    /// <summary>إنشاء القاعدة.</summary>
    public CaseUnpaidInvoicesRule(IRepository<Invoice> invoices, FinanceLedger ledger, ITextProvider text)
    {
        _invoices = invoices;
        _ledger = ledger;
        _text = text;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<string>> GetBlockersAsync(Cases.Case record)
    {
        var remaining = await _ledger.RemainingByInvoiceAsync();
        var open = (await _invoices.FindAsync(i => i.CaseId == record.Id))
            .Where(i => i.State == InvoiceState.Issued && remaining.GetValueOrDefault(i.Id) > 0).ToList();
        // Returns an empty collection when nothing is owed. Otherwise it returns one message with
        // the count and the total remaining; for example, two invoices with 40 and 60 remaining
        // give a count of 2 and a total of 100.
        return open.Count == 0 ? [] : [_text.Format("Block_CaseUnpaidInvoices", open.Count, Money.Format(open.Sum(i => remaining[i.Id])))];
    }
}
