/*
 * Shows one invoice, picked by the id given at construction, as read-only rows and lists that
 * LoadAsync rebuilds from the invoice, client, lookup, custom-field, payment and audit services.
 * The Can* and PaymentsVisible flags are worked out from the loaded Entry plus permission and
 * module checks, so they only mean something after LoadAsync, which re-announces them at its end.
 * Each state-changing command asks for confirmation or a reason, calls the invoice service, and
 * reloads on success so every list and flag shows the new state. Back and Edit hand control to the
 * host page, Pay and OpenReceipt open the Payments module, and Print builds a preview from the
 * rows already on screen.
 */
using System.Collections.ObjectModel;
using System.Globalization;

using BrinoMex.App.Services;
using BrinoMex.App.Views.Dialogs;
using BrinoMex.Core.Audit;
using BrinoMex.Core.Cases;
using BrinoMex.Core.Clients;
using BrinoMex.Core.Configuration;
using BrinoMex.Core.CustomFields;
using BrinoMex.Core.Finance;
using BrinoMex.Core.Modules;
using BrinoMex.Core.Office;
using BrinoMex.Core.Security;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BrinoMex.App.ViewModels.Modules;

/// <summary>
/// المتحكّم الجزئيّ لشاشة البطاقة: لمحة عن الفاتورة — بيانات التعريف، البنود، الإجماليّات، المقبوضات
/// المخصّصة لها، وسجلّ التغييرات — مع زرار كلّ حدث والطباعة. الحالة تُعرض جزءًا رأسيًّا يُبدَّل في
/// مكانه. Detail sub-view: at-a-glance card with its lines, totals, allocated receipts and change-log.
/// </summary>
public sealed partial class InvoiceDetailViewModel : ViewModelBase, ISubPage
{
    /// <summary>
    /// The owning invoices page; Back and Edit hand navigation back to it.
    /// </summary>
    private readonly InvoicesPageViewModel host;
    /// <summary>
    /// The invoice this view shows, fixed for its lifetime; every service call and reload uses it.
    /// </summary>
    private readonly Guid id;
    private readonly IInvoiceService invoices;
    private readonly IPaymentService payments;
    private readonly IClientService clients;
    private readonly ILookupService lookups;
    private readonly ICustomFieldService customFields;
    private readonly IAuditService audit;
    private readonly IOfficeProfileService office;
    private readonly IAuthorizationService authz;
    private readonly IModuleService modules;
    private readonly IPrintService print;
    private readonly AppNavigator navigator;
    private readonly LocalizationService localization;
    /// <summary>
    /// Set during LoadAsync from the client-name map; stays empty when the client id is not in that
    /// map.
    /// </summary>
    private string _clientName = "";

    /// <summary>المنشئ. Constructor.</summary>
    public InvoiceDetailViewModel(UiContext ui, InvoicesPageViewModel host, Guid id, IInvoiceService invoices,
        IPaymentService payments, IClientService clients, ILookupService lookups, ICustomFieldService customFields,
        IAuditService audit, IOfficeProfileService office, IAuthorizationService authz, IModuleService modules,
        IPrintService print, AppNavigator navigator, LocalizationService localization) : base(ui)
    {
        this.host = host;
        this.id = id;
        this.invoices = invoices;
        this.payments = payments;
        this.clients = clients;
        this.lookups = lookups;
        this.customFields = customFields;
        this.audit = audit;
        this.office = office;
        this.authz = authz;
        this.modules = modules;
        this.print = print;
        this.navigator = navigator;
        this.localization = localization;
    }

    /// <summary>حقول الهويّة (الرقم والحالة والعميل والتواريخ). Identity fields.</summary>
    public ObservableCollection<DetailField> Fields { get; } = [];

    /// <summary>الحقول المخصّصة للفاتورة. Its custom values.</summary>
    public ObservableCollection<DetailField> CustomValues { get; } = [];

    /// <summary>البنود. Lines.</summary>
    public ObservableCollection<InvoiceLineRow> Lines { get; } = [];

    /// <summary>الإجماليّات صفًّا صفًّا. Totals rows.</summary>
    public ObservableCollection<DetailField> TotalRows { get; } = [];

    /// <summary>المقبوضات الموزَّعة على الفاتورة. Receipts allocated to it.</summary>
    public ObservableCollection<AllocationRow> Receipts { get; } = [];

    /// <summary>سجلّ التغييرات (قابل للتمرير). Change-log feed.</summary>
    public ObservableCollection<HistoryRow> ChangeLog { get; } = [];

    /// <summary>الفاتورة المحمَّلة. Loaded invoice entry.</summary>
    [ObservableProperty] private InvoiceEntry? _entry;

    /// <summary>العنوان. Title.</summary>
    [ObservableProperty] private string _title = "";

    /// <summary>الحالة المعروضة. Status chip text.</summary>
    [ObservableProperty] private string _statusText = "";

    /// <summary>إطار التنبيه فوق الحقول. Info banner text (null = hidden).</summary>
    [ObservableProperty] private string? _info;

    /// <summary>هل يوجد ضريبة (لإظهار عمود «خاضعة»). Whether any line is taxable.</summary>
    [ObservableProperty] private bool _hasTax;

    /// <summary>
    /// An archived draft does not count as a draft, so it cannot be edited, issued or archived
    /// again; only CanRestore applies to it.
    /// </summary>
    private bool IsDraft => Entry is { } e && e.Invoice.State == InvoiceState.Draft && !e.Invoice.IsArchived;

    /// <summary>إمكان التعديل. Can edit.</summary>
    public bool CanEdit => IsDraft && authz.Can("invoices", "edit");

    /// <summary>إمكان الإصدار. Can issue.</summary>
    public bool CanIssue => CanEdit;

    /// <summary>إمكان الأرشفة. Can archive.</summary>
    public bool CanArchive => IsDraft && authz.Can("invoices", "delete");

    /// <summary>إمكان استعادة المسوَّدة. Can restore.</summary>
    public bool CanRestore => Entry?.Invoice.IsArchived == true && authz.Can("invoices", "delete");

    /// <summary>إمكان الإلغاء. Can cancel.</summary>
    public bool CanCancel => Entry is { } e && e.Invoice.State == InvoiceState.Issued && authz.Can("invoices", "delete");

    /// <summary>إمكان تسجيل دفعة عنها. Can record a payment against it.</summary>
    public bool CanPay => Entry is { } e && e.Invoice.State == InvoiceState.Issued && e.Remaining > 0
        && modules.IsAvailable("payments") && authz.Can("payments", "create");

    /// <summary>إظهار قسم المقبوضات (للمن يرى الوحدة ويملك حقّها). Shows the receipts list.</summary>
    public bool PaymentsVisible => modules.IsAvailable("payments") && authz.Can("payments", "view");

    /// <summary>إمكان فتح وحدة المقبوضات. Can open Payments.</summary>
    public bool CanOpenPayments => PaymentsVisible;

    /// <inheritdoc />
    public async System.Threading.Tasks.Task LoadAsync()
    {
        // A missing invoice throws rather than leaving Entry null, so the rest of the load never
        // runs against a deleted record.
        var entry = await invoices.GetAsync(id) ?? throw new InvalidOperationException(T("Err_NotFound"));
        var invoice = entry.Invoice;
        var ar = localization.IsArabic;
        Entry = entry;

        var names = await clients.GetNamesAsync();
        _clientName = names.GetValueOrDefault(invoice.ClientId, "");
        // Drafts have no real number yet, so both the title and the number row use the
        // Invoices_DraftNumber text instead.
        var number = invoice.State == InvoiceState.Draft ? T("Invoices_DraftNumber") : invoice.Number;
        Title = T("Invoices_Invoice") + " " + number;
        // Overdue wins over the stored status; otherwise the key is built from the Status value's
        // text, so each status needs a matching InvoiceStatus_ key.
        StatusText = entry.IsOverdue ? T("InvoiceStatus_Overdue") : T("InvoiceStatus_" + entry.Status);

        // The category lookup is skipped entirely when the invoice has no CategoryId, leaving the
        // category row null.
        var category = invoice.CategoryId is { } cid ? await lookups.GetItemAsync("InvoiceCategories", cid) : null;
        // Rows are kept only where HasValue holds; the nulls passed for a missing case, category,
        // due date or notes are what that test sees.
        DetailFields.Fill(Fields, new DetailField[]
        {
            new(T("Field_InvoiceNumber"), number),
            new(T("Common_Status"), StatusText),
            new(T("Field_Client"), _clientName),
            new(T("Field_Case"), entry.Case is { } k ? k.Number + " — " + k.Subject : null),
            new(T("Field_InvoiceCategory"), category?.DisplayName(ar)),
            new(T("Field_IssueDate"), invoice.IssueDate.ToString("dd/MM/yyyy")),
            new(T("Field_InvoiceDueDate"), invoice.DueDate?.ToString("dd/MM/yyyy")),
            new(T("Field_Notes"), invoice.Notes),
        }.Where(f => f.HasValue));
        DetailFields.Fill(CustomValues, await DetailFields.CustomAsync(customFields, "invoices", invoice.CustomFields, ar));

        // Each line is shown as text; the quantity uses up to three decimals with an invariant
        // point, so 2.50 shows as "2.5" and 1.23456 as "1.235".
        Lines.Clear();
        foreach (var line in invoice.Lines)
            Lines.Add(new InvoiceLineRow(line.Description,
                line.Quantity.ToString("0.###", CultureInfo.InvariantCulture),
                Money.Format(line.UnitPrice), Money.Format(line.Amount), line.Taxable));

        // HasTax follows the invoice's tax percentage, not the lines' Taxable flags; it decides
        // the extra column both on screen and in Print.
        HasTax = entry.Totals.TaxPercent > 0;
        DetailFields.Fill(TotalRows, TotalFields(entry));

        Receipts.Clear();
        // Receipts are fetched only for non-draft invoices and only when the user may see
        // Payments; otherwise the list stays empty after the Clear.
        if (PaymentsVisible && invoice.State != InvoiceState.Draft)
        {
            // Cancelled receipts are excluded. One receipt can cover several invoices, so only its
            // allocations to this invoice are summed: allocations of 30 here and 20 elsewhere show
            // 30.
            foreach (var receipt in await payments.SearchAsync(new PaymentQuery { InvoiceId = invoice.Id, IncludeCancelled = false }))
                Receipts.Add(new AllocationRow(receipt.Id, receipt.Number, receipt.Date.ToString("dd/MM/yyyy"),
                    Money.Format(receipt.Allocations.Where(a => a.InvoiceId == invoice.Id).Sum(a => a.Amount))));
        }

        ChangeLog.Clear();
        // The audit feed is keyed by the invoice id as a string.
        foreach (var item in await audit.ForEntityAsync(invoice.Id.ToString()))
            ChangeLog.Add(new HistoryRow(item.Timestamp.ToString("dd/MM/yyyy HH:mm"), item.Username, item.Details));

        // Banner precedence is cancelled, then archived, then draft, then none; a missing reason
        // shows as "—".
        Info = invoice.State == InvoiceState.Cancelled
            ? Text.Format("Invoices_CancelledInfo", DetailFields.Date(invoice.CancelledAt), invoice.CancelReason ?? "—")
            : invoice.IsArchived
                ? Text.Format("Archive_Info", DetailFields.Date(invoice.ArchivedAt), invoice.ArchiveReason ?? "—")
                : invoice.State == InvoiceState.Draft ? T("Invoices_DraftInfo") : null;

        // The Can* flags are plain computed properties with no change notifications of their own,
        // so the view only re-reads them when they are raised here after Entry changes.
        foreach (var name in new[]
                 {
                     nameof(CanEdit), nameof(CanIssue), nameof(CanArchive), nameof(CanRestore),
                     nameof(CanCancel), nameof(CanPay), nameof(PaymentsVisible),
                 })
            OnPropertyChanged(name);
    }

    /// <summary>
    /// Yields lazily: subtotal and total always, discount and tax only when positive, paid and
    /// remaining only for issued invoices. A tax named VAT at 5.000 percent gets the label "VAT
    /// (5%)".
    /// </summary>
    private IEnumerable<DetailField> TotalFields(InvoiceEntry e)
    {
        var t = e.Totals;
        yield return new DetailField(T("Invoices_Subtotal"), Money.Format(t.Subtotal));
        if (t.Discount > 0) yield return new DetailField(T("Field_Discount"), Money.Format(t.Discount));
        if (t.TaxPercent > 0) yield return new DetailField(t.TaxName + " (" + t.TaxPercent.ToString("0.###", CultureInfo.InvariantCulture) + "%)", Money.Format(t.Tax));
        yield return new DetailField(T("Invoices_Total"), Money.Format(t.Total));
        if (e.Invoice.State == InvoiceState.Issued)
        {
            yield return new DetailField(T("Invoices_Paid"), Money.Format(e.Paid));
            yield return new DetailField(T("Invoices_Remaining"), Money.Format(e.Remaining));
        }
    }

    /// <summary>
    /// Back and Edit only delegate to the host; Edit opens the form for this same id.
    /// </summary>
    [RelayCommand]
    private Task BackAsync() => host.ShowListAsync();

    [RelayCommand]
    private Task EditAsync() => host.ShowFormAsync(id);

    [RelayCommand]
    private Task IssueAsync() => RunAsync(async () =>
    {
        if (!Dialogs.Confirm(T("Invoices_IssueTitle"), T("Invoices_IssueConfirm"), T("Invoices_Issue"), false)) return;
        // Reloads only when Check accepts the result, refreshing the number, status, totals and
        // every Can* flag after issuing.
        if (Check(await invoices.IssueAsync(id))) await LoadAsync();
    });

    [RelayCommand]
    private Task CancelInvoiceAsync() => RunAsync(async () =>
    {
        // The prompt has a single reason field, so input[0] is the text passed as the cancel
        // reason.
        var input = Dialogs.Prompt(T("Invoices_CancelTitle"),
            Text.Format("Invoices_CancelConfirm", Entry?.Invoice.Number ?? ""),
            [new(T("Sessions_CancelReason"), PromptFieldKind.Multiline, true)], T("Invoices_Cancel"));
        // A null result means the prompt was dismissed; nothing is sent to the service.
        if (input is null) return;
        if (Check(await invoices.CancelAsync(id, input[0]))) await LoadAsync();
    });

    [RelayCommand]
    private Task ArchiveAsync() => RunAsync(async () =>
    {
        // Unlike the cancel prompt, the archive reason field is built without the third argument.
        var input = Dialogs.Prompt(T("Archive_Title"), Text.Format("Archive_Confirm", Title),
            [new(T("Archive_Reason"), PromptFieldKind.Multiline)], T("Common_Archive"));
        if (input is null) return;
        if (Check(await invoices.ArchiveDraftAsync(id, input[0]))) await LoadAsync();
    });

    [RelayCommand]
    private Task RestoreAsync() => RunAsync(async () =>
    {
        // Restoring needs no confirmation; a successful restore reloads, so the archive banner
        // gives way to the draft banner.
        if (Check(await invoices.RestoreDraftAsync(id))) await LoadAsync();
    });

    /// <summary>فتح وحدة المقبوضات مع شاشة تسجيل دفعة عن هذه الفاتورة. Record a payment against it.</summary>
    [RelayCommand]
    private Task PayAsync()
    {
        // Before LoadAsync has set Entry there is no client to pass, so the command does nothing.
        if (Entry is null) return Task.CompletedTask;
        // Opens the Payments module and passes null, the invoice's client id and this invoice's id
        // to its form.
        return navigator.OpenAsync<PaymentsPageViewModel>("payments",
            p => p.ShowFormAsync(null, Entry.Invoice.ClientId, id));
    }

    /// <summary>فتح المقبوض في وحدته. Open the receipt in Payments.</summary>
    [RelayCommand]
    private Task OpenReceiptAsync(AllocationRow row)
        => navigator.OpenAsync<PaymentsPageViewModel>("payments", p => p.ShowDetailAsync(row.ReceiptId));

    [RelayCommand]
    private void Print()
    {
        // Print works from what LoadAsync already built, so the preview matches the last load
        // rather than fresh data.
        if (Entry is null) return;
        var invoice = Entry.Invoice;
        var office = this.office.Current;
        var fields = Fields.Select(f => (f.Label, f.Value)).ToList();
        // The office tax number is appended to the identity rows only when it is not blank.
        if (!string.IsNullOrWhiteSpace(office.TaxNumber)) fields.Add((T("Office_TaxNumber"), office.TaxNumber));

        // A draft prints under the draft title with no number; other states show their real
        // number.
        var document = print.NewDocument()
            .Title(invoice.State == InvoiceState.Draft ? T("Invoices_PrintDraft") : T("Invoices_Invoice"),
                invoice.State == InvoiceState.Draft ? null : invoice.Number)
            .Fields(fields);

        // The header list, each row's cells and the width list must agree: five columns with tax,
        // four without.
        var gridHeaders = new List<string> { T("Field_Description"), T("Invoices_Quantity"), T("Invoices_UnitPrice"), T("Field_Amount") };
        if (HasTax) gridHeaders.Add(T("Invoices_Taxable"));
        document.Section(T("Invoices_Lines"))
            .Grid(gridHeaders,
                Lines.Select(l => (IReadOnlyList<string>)(HasTax
                    ? [l.Description, l.Quantity, l.UnitPrice, l.Amount, T(l.Taxable ? "Common_Yes" : "Common_No")]
                    : [l.Description, l.Quantity, l.UnitPrice, l.Amount])),
                HasTax ? [3.4, 0.8, 1.2, 1.2, 0.9] : [3.8, 0.8, 1.2, 1.2]);
        // Every totals value gets the Currency_Kwd suffix appended in print, which the on-screen
        // rows do not carry.
        document.Section(T("Invoices_Totals")).Fields(TotalRows.Select(f => (f.Label, f.Value + " " + T("Currency_Kwd"))));
        // Only cancelled invoices carry their banner text into the printout.
        if (invoice.State == InvoiceState.Cancelled) document.Text(Info ?? "");
        print.Preview(Title, document);
    }
}
