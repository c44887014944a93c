/*
 * Works out invoice amounts and payment progress from invoices, receipts and tax settings. Totals
 * derives subtotal, discount, tax and total from one invoice's lines. PaidByInvoiceAsync sums
 * receipt allocations per invoice into a map that Entry takes to give each invoice its collected
 * and remaining amounts, payment status and overdue flag. RemainingByInvoiceAsync combines the
 * same two steps for every issued invoice. ClientCreditAsync adds up receipt money that is not
 * allocated to any invoice.
 */
namespace BrinoMex.Core.Finance;

/// <summary>
/// محاسبة تجميعية فوق الفواتير والقبوضات. الفواتير لا تُعدَّل بعد إصدارها؛ لذا المعلوم
/// المحصّل والرصيد دائماً يُحسبان من القبوضات.
/// </summary>
public sealed class FinanceLedger
{
    private readonly BrinoMex.Core.Abstractions.IRepository<Invoice> _invoices;
    private readonly BrinoMex.Core.Abstractions.IRepository<Receipt> _receipts;
    private readonly ITaxService _tax;

    public FinanceLedger(
        BrinoMex.Core.Abstractions.IRepository<Invoice> invoices,
        BrinoMex.Core.Abstractions.IRepository<Receipt> receipts,
        ITaxService tax)
    {
        _invoices = invoices;
        _receipts = receipts;
        _tax = tax;
    }

    /// <summary>ملخص مبالغ الفاتورة بسياسة ضريبتها (الإصدار) لا الضريبة الحالية.</summary>
    public static InvoiceTotals Totals(Invoice i, TaxSettings settings)
    {
        var subtotal = Money.Round(i.Lines.Sum(l => l.Amount));
        // The discount is clamped between zero and the subtotal, so a negative discount becomes 0
        // and a discount of 150 on a subtotal of 100 becomes 100.
        var discount = Money.Round(Math.Min(Math.Max(i.Discount, 0m), subtotal));
        string? taxName = null;
        decimal percent = 0m;

        // Only a draft reads the current settings. An issued or cancelled invoice without a stored
        // TaxPercent keeps percent at 0 and is not taxed.
        if (i.State == InvoiceState.Draft)
        {
            // المسودّة لم تُصدَر بعد، فضريبتها هي الآن النسبة النشطة الحالية.
            if (settings.Enabled)
            {
                var active = settings.Find(i.TaxRateId);
                // A missing or inactive rate leaves the draft untaxed.
                if (active is not null && active.IsActive)
                {
                    taxName = active.NameAr;
                    percent = active.Percent;
                }
            }
        }
        else if (i.TaxPercent is { } p)
        {
            // الفاتورة الصادرة تحمل سياسة ضريبتها وقت الإصدار.
            taxName = i.TaxName;
            percent = p;
        }

        var taxableLines = i.Lines.Where(l => l.Taxable).Sum(l => l.Amount);
        // The discount is spread over taxable lines in proportion to their share. For example,
        // with 60 taxable and 40 untaxed, subtotal 100 and discount 20, the base is 60×80/100 =
        // 48. At 19% the VAT is 9.12 and the total is 89.12. The zero check avoids dividing by
        // zero.
        var taxableBase = subtotal == 0m ? 0m : Money.Round(taxableLines * (subtotal - discount) / subtotal);
        var vat = percent == 0m ? 0m : Money.Round(taxableBase * percent / 100m);

        // When no tax applies, the taxable base is reported as 0, not as the computed base.
        return new InvoiceTotals(
            subtotal, discount, percent == 0m ? 0m : taxableBase,
            taxName, percent, vat, Money.Round(subtotal - discount + vat));
    }

    public async Task<TaxSettings> TaxAsync() => await _tax.GetAsync();

    /// <summary>المبالغ المحصَّلة لكل فاتورة من القبوضات غير الملغاة. المبالغ تعويضات لا تُدخل هنا.</summary>
    public async Task<Dictionary<Guid, decimal>> PaidByInvoiceAsync(Guid? exceptReceiptId = null)
    {
        var paid = new Dictionary<Guid, decimal>();
        foreach (var r in await _receipts.GetAllAsync())
        {
            // Leaving out one receipt lets an edited receipt be checked against what the other
            // receipts have already collected.
            if (r.IsCancelled || r.Id == exceptReceiptId)
            {
                continue;
            }

            foreach (var a in r.Allocations)
            {
                // Allocations from several receipts to the same invoice add up.
                paid[a.InvoiceId] = paid.GetValueOrDefault(a.InvoiceId) + a.Amount;
            }
        }

        return paid;
    }

    /// <summary>الفاتورة مع قضيتها وتحصيلها وما بقي منها وحالة سدادها.</summary>
    public static InvoiceEntry Entry(
        Invoice i, BrinoMex.Core.Cases.Case? c, TaxSettings settings,
        IReadOnlyDictionary<Guid, decimal> paidMap, DateTime today)
    {
        var totals = Totals(i, settings);
        // Only issued invoices carry paid and remaining amounts. Drafts and cancelled invoices
        // report 0 for both.
        var p = i.State == InvoiceState.Issued ? Money.Round(paidMap.GetValueOrDefault(i.Id)) : 0m;
        var remaining = i.State == InvoiceState.Issued ? Money.Round(totals.Total - p) : 0m;
        var status = i.State switch
        {
            InvoiceState.Draft => InvoicePaymentStatus.Draft,
            InvoiceState.Cancelled => InvoicePaymentStatus.Cancelled,
            _ => remaining <= 0 ? InvoicePaymentStatus.Paid
                : p > 0 ? InvoicePaymentStatus.PartiallyPaid : InvoicePaymentStatus.Unpaid
        };
        // Only the due date's date part is compared, so an invoice due on today's date is not yet
        // overdue.
        var overdue = i.State == InvoiceState.Issued && remaining > 0
            && i.DueDate is { } d && d.Date < today;
        return new InvoiceEntry(i, c, totals, p, remaining, status, overdue);
    }

    /// <summary>بقية كل فاتورة صادرة بعد خصم تحصيلاتها. يطرح القبض المُحرَّر فيرى تحصيله الجديد.</summary>
    public async Task<Dictionary<Guid, decimal>> RemainingByInvoiceAsync(Guid? exceptReceiptId = null)
    {
        var settings = await _tax.GetAsync();
        var paid = await PaidByInvoiceAsync(exceptReceiptId);
        // The value can be negative when an invoice has been overpaid.
        return (await _invoices.GetAllAsync()).Where(i => i.State == InvoiceState.Issued)
            .ToDictionary(i => i.Id,
                i => Money.Round(Totals(i, settings).Total - paid.GetValueOrDefault(i.Id)));
    }

    /// <summary>رصيد التعويضات غير المخصّصة لعميل.</summary>
    public async Task<decimal> ClientCreditAsync(Guid clientId)
    {
        var rs = await _receipts.FindAsync(r => r.ClientId == clientId);
        // Cancelled receipts add nothing to the credit.
        return Money.Round(rs.Where(r => !r.IsCancelled).Sum(r => r.Unallocated));
    }
}
