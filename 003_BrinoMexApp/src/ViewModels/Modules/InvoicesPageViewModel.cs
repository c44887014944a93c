/*
 * Hosts the invoices section and switches its sub-page by building a new list, detail or form view
 * model and handing it to ShowAsync. Each child is created through ActivatorUtilities with this
 * host passed in, so the child can call back here to move to another sub-page. InvoiceRow wraps
 * one invoice entry for the list. Build resolves its number, client name and status text once.
 * Dates and money text are worked out from the entry each time they are read.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BrinoMex.Core.Clients;
using BrinoMex.Core.Common;
using BrinoMex.Core.Export;
using BrinoMex.Core.Finance;
using BrinoMex.Core.Security;
using Microsoft.Extensions.DependencyInjection;

namespace BrinoMex.App.ViewModels.Modules;

/// <summary>Invoices page; swaps between the list, the detail and the form.</summary>
public sealed class InvoicesPageViewModel : ModuleHostViewModel
{
    /// <summary>
    /// Used only as the source for ActivatorUtilities, which fills the remaining constructor
    /// parameters of each sub-page.
    /// </summary>
    private readonly IServiceProvider _services;

    public InvoicesPageViewModel(UiContext ui, IServiceProvider services) : base(ui) => _services = services;

    public override string Title => T("Nav_Invoices");

    public override Task LoadAsync() => ShowListAsync();

    /// <summary>
    /// Builds a new list view model on each call, so nothing from an earlier list view is reused.
    /// </summary>
    public Task ShowListAsync() => ShowAsync(ActivatorUtilities.CreateInstance<InvoiceListViewModel>(_services, this));

    public Task ShowDetailAsync(Guid id) => ShowAsync(ActivatorUtilities.CreateInstance<InvoiceDetailViewModel>(_services, this, id));

    /// <summary>
    /// Null ids become Guid.Empty, so the form always receives three Guids. For example,
    /// ShowFormAsync(null) passes Guid.Empty for the invoice, the client and the case, which is how
    /// a new invoice is started.
    /// </summary>
    public Task ShowFormAsync(Guid? id, Guid? clientId = null, Guid? caseId = null) =>
        ShowAsync(ActivatorUtilities.CreateInstance<InvoiceFormViewModel>(_services, this, id ?? Guid.Empty, clientId ?? Guid.Empty, caseId ?? Guid.Empty));
}

/// <summary>One row of the invoice list.</summary>
public sealed class InvoiceRow
{
    public required InvoiceEntry Entry { get; init; }
    public Invoice Invoice => Entry.Invoice;

    /// <summary>
    /// Set by Build: while the invoice is a draft this holds a translated placeholder instead of
    /// the invoice number.
    /// </summary>
    public string Number { get; init; } = "";
    /// <summary>
    /// Set by Build from the client name lookup; it stays empty when the client id is not in that
    /// lookup.
    /// </summary>
    public string ClientName { get; init; } = "";
    public string CaseNumber => Entry.Case?.Number ?? "";
    public string DateText => Invoice.IssueDate.ToString("dd/MM/yyyy");
    /// <summary>
    /// Empty when the invoice has no due date.
    /// </summary>
    public string DueText => Invoice.DueDate?.ToString("dd/MM/yyyy") ?? "";
    public string TotalText => Money.Format(Entry.Totals.Total);
    public string PaidText => Money.Format(Entry.Paid);
    public string RemainingText => Money.Format(Entry.Remaining);
    public InvoicePaymentStatus Status => Entry.Status;
    public bool IsOverdue => Entry.IsOverdue;
    public bool IsArchived => Invoice.IsArchived;

    /// <summary>Translated status text; overdue wins.</summary>
    public string StatusText { get; init; } = "";

    /// <summary>Builds a row with display data resolved.</summary>
    public static InvoiceRow Build(InvoiceEntry e, System.Collections.Generic.IReadOnlyDictionary<Guid, string> clientNames,
        Func<string, string> t) => new()
        {
            Entry = e,
            Number = e.Invoice.State == InvoiceState.Draft ? t("Invoices_DraftNumber") : e.Invoice.Number,
            ClientName = clientNames.GetValueOrDefault(e.Invoice.ClientId, ""),
            StatusText = e.IsOverdue ? t("InvoiceStatus_Overdue") : t("InvoiceStatus_" + e.Status),
        };
}
