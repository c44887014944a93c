/*
 * Shows one contract by its id and lets staff act on it. LoadAsync fetches the contract and fills
 * the bindable text, detail rows, custom values, installments and audit history. The Can* flags
 * read the loaded Entry together with module availability and user rights, and LoadAsync raises
 * their change notifications at its end. Commands either hand control to the owning contracts page
 * or navigator, or call the contract service and run LoadAsync again once Check accepts the
 * result. LoadAsync must run before any flag or command that reads Entry can be true or act.
 */
using System.Collections.ObjectModel;
using System.Linq;
using BrinoMex.App.Services;
using BrinoMex.App.Views.Dialogs;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrinoMex.Core.Audit;
using BrinoMex.Core.Cases;
using BrinoMex.Core.Clients;
using BrinoMex.Core.Common;
using BrinoMex.Core.Configuration;
using BrinoMex.Core.CustomFields;
using BrinoMex.Core.Files;
using BrinoMex.Core.Finance;
using BrinoMex.Core.Modules;
using BrinoMex.Core.Security;

namespace BrinoMex.App.ViewModels.Modules;

/// <summary>Full contract view — a read-only screen in its own sub-page frame.</summary>
/// <remarks>
/// The contract file is opened as a separate file, never embedded. Generating
/// from the contract carries the case (or, for a contract without one, the client) into the
/// document builder.
/// </remarks>
public sealed partial class ContractDetailViewModel : ViewModelBase, ISubPage
{
    /// <summary>
    /// The owning contracts page; Back, Edit and Renew only call back into it, so this view never
    /// builds the list or form itself.
    /// </summary>
    private readonly ContractsPageViewModel host;
    /// <summary>
    /// Fixed at construction; every load and service call uses it, so one instance only ever shows
    /// one contract.
    /// </summary>
    private readonly Guid id;
    private readonly IContractService contracts;
    private readonly IClientService clients;
    private readonly ILookupService lookups;
    private readonly ICustomFieldService customFields;
    private readonly IAuditService audit;
    private readonly IAuthorizationService authz;
    private readonly IModuleService modules;
    private readonly IPrintService printService;
    private readonly AttachmentLauncher launcher;
    private readonly AppNavigator navigator;
    private readonly LocalizationService localization;

    /// <summary>
    /// Starts as null! and only LoadAsync sets it; until then patterns such as Entry is { ... } are
    /// false, so every Entry-based flag reads false.
    /// </summary>
    [ObservableProperty] private ContractEntry entry = null!;
    [ObservableProperty] private string title = "";
    [ObservableProperty] private string statusText = "";
    [ObservableProperty] private string? info;
    [ObservableProperty] private string? scheduleWarning;
    [ObservableProperty] private string summaryText = "";

    public ContractDetailViewModel(UiContext ui, ContractsPageViewModel host, Guid id,
        IContractService contracts, IClientService clients, ILookupService lookups,
        ICustomFieldService customFields, IAuditService audit, IAuthorizationService authz,
        IModuleService modules, IPrintService print, AttachmentLauncher launcher, AppNavigator navigator,
        LocalizationService localization) : base(ui)
    {
        this.host = host;
        this.id = id;
        this.contracts = contracts;
        this.clients = clients;
        this.lookups = lookups;
        this.customFields = customFields;
        this.audit = audit;
        this.authz = authz;
        this.modules = modules;
        printService = print;
        this.launcher = launcher;
        this.navigator = navigator;
        this.localization = localization;
    }

    public ObservableCollection<DetailField> Fields { get; } = [];
    public ObservableCollection<DetailField> CustomValues { get; } = [];

    /// <summary>The contract's scheduled payments, with invoice links.</summary>
    public ObservableCollection<InstallmentRow> Installments { get; } = [];
    public ObservableCollection<HistoryRow> ChangeLog { get; } = [];

    /// <summary>
    /// Example: a cancelled, unarchived contract gives Live false, so edit and cancel are hidden,
    /// while archive and renew stay possible with the right permissions.
    /// </summary>
    private bool Live => Entry is { Contract.IsArchived: false, Contract.IsCancelled: false };
    public bool CanEdit => Live && authz.Can("contracts", "edit");
    public bool CanCancel => Live && authz.Can("contracts", "delete");
    /// <summary>
    /// Archiving only requires that the contract is not archived yet, so a cancelled contract can
    /// still be archived; restore is offered exactly when it is archived, and both use the "delete"
    /// right.
    /// </summary>
    public bool CanArchive => Entry is { Contract.IsArchived: false }
                              && authz.Can("contracts", "delete");
    public bool CanRestore => Entry?.Contract.IsArchived == true
                              && authz.Can("contracts", "delete");
    public bool CanRenew => Entry is { Contract.IsArchived: false }
                            && authz.Can("contracts", "create");
    public bool HasFile => Entry?.Contract.File is not null;

    /// <summary>Issuing an installment's invoice requires editing the contract, the Invoices module, and invoicing rights.</summary>
    public bool CanInvoiceInstallments => CanEdit
                                          && modules.IsAvailable("invoices")
                                          && authz.Can("invoices", "create");
    /// <summary>
    /// Does not read Entry, which is why LoadAsync does not re-raise it.
    /// </summary>
    public bool CanOpenInvoices => modules.IsAvailable("invoices")
                                   && authz.Can("invoices", "view");
    /// <summary>
    /// Generating goes through the templates page and ends in a new document, so both modules and
    /// both rights are required, on top of a live contract.
    /// </summary>
    public bool CanGenerate =>
        Live && modules.IsAvailable("templates")
             && authz.Can("templates", "view")
             && modules.IsAvailable("documents")
             && authz.Can("documents", "create");

    public async Task LoadAsync()
    {
        // A missing contract throws here, before any field is set, so the previous display stays
        // as it was.
        var found = await contracts.GetAsync(id) ?? throw new InvalidOperationException(T("Err_NotFound"));
        var contract = found.Contract;
        var ar = localization.IsArabic;
        Entry = found;
        // Example: number "C-12" and title "Retainer" give "C-12 · Retainer", which is also used
        // as the print preview title.
        Title = contract.Number + " · " + contract.Title;
        StatusText = T("ContractStatus_" + found.Status);

        // Each lookup runs only when its id is set; if the renewed-from contract no longer loads,
        // renewed is null and that row is dropped.
        var type = contract.TypeId is { } tid ? await lookups.GetItemAsync("ContractTypes", tid) : null;
        var renewed = contract.RenewedFromId is { } rid ? (await contracts.GetAsync(rid))?.Contract.Number : null;
        // Optional values are passed as null, for example no end date or no case, and only rows
        // whose HasValue holds are kept; a client missing from the name map shows "".
        Fields.Fill(
        new DetailField[]
        {
            new DetailField(T("Field_ContractNumber"), contract.Number),
            new DetailField(T("Field_Title"), contract.Title),
            new DetailField(T("Common_Status"), StatusText),
            new DetailField(T("Field_ContractType"), type?.DisplayName(ar)),
            new DetailField(T("Field_Client"), (await clients.GetNamesAsync()).GetValueOrDefault(contract.ClientId, "")),
            new DetailField(T("Field_Case"), found.Case is { } c ? c.Number + " — " + c.Subject : null),
            new DetailField(T("Field_StartDate"), contract.StartDate.ToString("dd/MM/yyyy")),
            new DetailField(T("Field_EndDate"), contract.EndDate?.ToString("dd/MM/yyyy")),
            new DetailField(T("Field_TotalFees"), Money.Format(contract.TotalFees) + " " + T("Currency_Kwd")),
            new DetailField(T("Field_FeeNotes"), contract.FeeNotes),
            new DetailField(T("Contracts_RenewedFrom"), renewed),
            new DetailField(T("Field_File"), contract.File?.OriginalName)
        }.Where(f => f.HasValue));
        CustomValues.Fill(await DetailFields.CustomAsync(customFields,
            "contracts", contract.CustomFields, ar));

        // Cleared first because every successful action calls LoadAsync again; seq numbers rows
        // from 1 in the service's order and is the index shown in the invoice prompt and in print.
        Installments.Clear();
        var seq = 1;
        foreach (var info in found.Installments)
            Installments.Add(new InstallmentRow(info, seq++, T("InstallmentStatus_" + info.Status)));

        SummaryText = Text.Format("Contracts_Summary",
            Money.Format(found.Scheduled), Money.Format(found.Paid), Money.Format(found.Remaining));
        // A positive amount warns of unscheduled fees, a negative one is negated and reported as
        // over-scheduled, and zero hides the warning. Example: -250 becomes an over-scheduled
        // warning of 250.
        ScheduleWarning = found.Unscheduled > 0m
            ? Text.Format("Contracts_Unscheduled", Money.Format(found.Unscheduled))
            : found.Unscheduled < 0m ? Text.Format("Contracts_OverScheduled", Money.Format(-found.Unscheduled)) : null;

        ChangeLog.Clear();
        // History is matched on the contract id as a string and shown to the minute.
        foreach (var entry in await audit.ForEntityAsync(contract.Id.ToString()))
            ChangeLog.Add(new HistoryRow(entry.Timestamp.ToString("dd/MM/yyyy HH:mm"), entry.Username, entry.Details));

        // Cancellation is checked first, so a contract that is both cancelled and archived shows
        // only the cancellation info; a missing reason shows "—".
        Info = contract.IsCancelled
            ? Text.Format("Contracts_CancelledInfo",
                DetailFields.Date(contract.CancelledAt), contract.CancelReason ?? "—")
            : contract.IsArchived
                ? Text.Format("Archive_Info", DetailFields.Date(contract.ArchivedAt), contract.ArchiveReason ?? "—")
                : null;
        // These flags are computed, with no backing fields, so the binding only learns of a new
        // Entry through these explicit notifications.
        foreach (var p in new[] { nameof(CanEdit), nameof(CanCancel), nameof(CanArchive),
                     nameof(CanRestore), nameof(CanRenew), nameof(HasFile),
                     nameof(CanInvoiceInstallments), nameof(CanGenerate) })
            OnPropertyChanged(p);
    }

    [RelayCommand]
    private Task BackAsync() => host.ShowListAsync();

    [RelayCommand]
    private Task EditAsync() => host.ShowFormAsync(id);

    /// <summary>
    /// The same form is reused, seeded from this contract through renewFrom instead of editing it.
    /// </summary>
    [RelayCommand]
    private Task RenewAsync() => host.ShowFormAsync(null, renewFromId: id);

    /// <summary>Issues one installment's invoice after the user confirms it.</summary>
    [RelayCommand]
    private Task IssueInvoiceAsync(InstallmentRow row) => RunAsync(async () =>
    {
        // Declining returns before any service call, so nothing is issued.
        if (!Dialogs.Confirm(T("Contracts_InvoiceTitle"),
                Text.Format("Contracts_InvoiceConfirm", row.Index, row.AmountText),
                T("Contracts_InvoiceButton")))
            return;
        var created = await contracts.IssueInstallmentInvoiceAsync(id, row.Info.Installment.Id);
        // A failed result stops here; on success the message uses the new invoice's number, and
        // the reload shows the row's invoice link and status.
        if (!Check(created)) return;
        SuccessMessage = Text.Format("Contracts_InvoiceIssued", created.Value!.Number);
        await LoadAsync();
    });

    /// <summary>Opens the linked invoice's detail screen.</summary>
    [RelayCommand]
    private Task OpenInvoiceAsync(InstallmentRow row)
    {
        // Rows without an invoice do nothing; otherwise the invoices module opens directly on that
        // invoice's detail.
        if (row.Info.Installment.InvoiceId is not { } invoiceId) return Task.CompletedTask;
        return navigator.OpenAsync<InvoicesPageViewModel>("invoices", p => p.ShowDetailAsync(invoiceId));
    }

    [RelayCommand]
    private Task CancelContractAsync() => RunAsync(async () =>
    {
        // The reason field is required; a null result means the prompt was dismissed, and
        // values[0] holds the reason.
        var values = Dialogs.Prompt(T("Contracts_CancelTitle"),
            Text.Format("Contracts_CancelConfirm", Entry?.Contract.Number ?? ""),
            [new PromptField(T("Sessions_CancelReason"), PromptFieldKind.Multiline, Required: true)],
            T("Contracts_Cancel"));
        if (values is null) return;
        var result = await contracts.CancelAsync(id, values[0]);
        if (Check(result)) await LoadAsync();
    });

    [RelayCommand]
    private Task ArchiveAsync() => RunAsync(async () =>
    {
        // Blockers are checked before any prompt, and each is listed on its own bulleted line;
        // unlike the cancel reason, the archive reason is optional.
        var blockers = await contracts.GetArchiveBlockersAsync(id);
        if (blockers.Count > 0)
        {
            Dialogs.Error(T("Archive_Title"), T("Err_ArchiveBlocked") + Environment.NewLine
                + string.Join(Environment.NewLine, blockers.Select(b => "• " + b)));
            return;
        }
        var values = Dialogs.Prompt(T("Archive_Title"), Text.Format("Archive_Confirm", Title),
            [new PromptField(T("Archive_Reason"), PromptFieldKind.Multiline)],
            T("Common_Archive"));
        if (values is null) return;
        var result = await contracts.ArchiveAsync(id, values[0]);
        if (Check(result)) await LoadAsync();
    });

    [RelayCommand]
    private Task RestoreAsync() => RunAsync(async () =>
    {
        // Restore asks for no confirmation or reason.
        var result = await contracts.RestoreAsync(id);
        if (Check(result)) await LoadAsync();
    });

    [RelayCommand]
    private Task OpenFileAsync() => RunAsync(async () =>
    {
        // The file is handed to the launcher to open on its own, never shown inside this view;
        // nothing happens when no file is attached.
        if (Entry?.Contract.File is { } file)
            await launcher.OpenAsync(file);
    });

    [RelayCommand]
    private Task GenerateAsync()
    {
        if (Entry is null) return Task.CompletedTask;
        // Carry the case along when there is one; otherwise the client.
        var clientId = Entry.Contract.CaseId is not null ? null : (Guid?)Entry.Contract.ClientId;
        return navigator.OpenAsync<TemplatesPageViewModel>("templates",
            p => p.PrepareGenerateAsync(caseId: Entry.Contract.CaseId, clientId: clientId));
    }

    [RelayCommand]
    private void Print()
    {
        // Printing reuses the rows filled by the last LoadAsync, so it shows the same filtered
        // fields as the screen.
        var doc = printService.NewDocument()
            .Title(T("Contracts_PrintTitle"), Title)
            .Fields(Fields.Select(f => (f.Label, f.Value)));
        // The installments section is left out when there are none; the seven column widths match
        // the seven headers and cell values.
        if (Installments.Count > 0)
            doc.Section(T("Contracts_Installments")).Grid(
            [
                "#", T("Field_DueDate"), T("Field_Amount"), T("Field_InvoiceNumber"),
                T("Invoices_Paid"), T("Invoices_Remaining"), T("Common_Status")
            ], Installments.Select(i => (IReadOnlyList<string>)new[]
            {
                i.Index.ToString(), i.DueText, i.AmountText, i.InvoiceNumber,
                i.PaidText, i.RemainingText, i.StatusText
            }), [0.4, 1.1, 1.1, 1.4, 1.1, 1.1, 1.2]);
        printService.Preview(Title, doc);
    }
}
