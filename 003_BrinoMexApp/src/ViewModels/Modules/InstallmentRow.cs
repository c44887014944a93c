/*
 * Wraps one InstallmentInfo for the detail pane, with formatted due date, amount, paid and
 * remaining, and a flag for whether it can still be invoiced.
 */
using BrinoMex.Core.Finance;

namespace BrinoMex.App.ViewModels.Modules;

/// <summary>
/// One installment as the contract detail pane shows it.
/// </summary>
public sealed record InstallmentRow(InstallmentInfo Info, int Index, string StatusText)
{
    public string DueText => Info.Installment.DueDate.ToString("dd/MM/yyyy");
    public string AmountText => Money.Format(Info.Installment.Amount);
    public string PaidText => Money.Format(Info.Paid);
    public string RemainingText => Money.Format(Info.Remaining);
    public string InvoiceNumber => Info.InvoiceNumber ?? "";
    public bool IsInvoiced => Info.InvoiceNumber is not null;
    /// <summary>
    /// True only while no invoice number is set and the installment is not cancelled.
    /// </summary>
    public bool CanInvoice => !IsInvoiced && Info.Status != InstallmentStatus.Cancelled;

    public InstallmentStatus Status => Info.Status;
}
