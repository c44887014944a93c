/*
 * Manages client invoices from search and single reads through draft saving, issuing, cancelling,
 * archiving and restoring. Reads go through GetAsync, which also acts as the case-access gate that
 * every write method calls before changing anything. Writes move an invoice through the states
 * Draft, then Issued, then Cancelled. SaveDraftAsync runs Clean, then ValidateAsync and
 * ValidateCustomFieldsAsync, before it persists. After each save, archive, restore or cancel,
 * SyncExpensesAsync keeps each expense's InvoiceId in step with the invoice lines. Every
 * successful change writes an audit entry under the same area.
 */
using System.Linq;
using BrinoMex.Core.Abstractions;
using BrinoMex.Core.Audit;
using BrinoMex.Core.Cases;
using BrinoMex.Core.Clients;
using BrinoMex.Core.Common;
using BrinoMex.Core.Configuration;
using BrinoMex.Core.CustomFields;
using BrinoMex.Core.Security;

namespace BrinoMex.Core.Finance;

/// <summary>
/// Repositories are loaded whole and filtered in memory, and totals always come from FinanceLedger
/// with the current tax settings, so one invoice can give different totals as those settings
/// change.
/// </summary>
public sealed class InvoiceService(
    IRepository<Invoice> invoices, IRepository<Expense> expenses, IRepository<Case> cases,
    IRepository<Client> clients, IRepository<global::BrinoMex.Core.Finance.Contract> contracts,
    FinanceLedger ledger, INumberingService numbering, ILookupService lookups,
    ICaseAccessPolicy access, IAuthorizationService authz, IUserSession session, ICustomFieldService customFields,
    AuditChangeDescriber describer, IAuditService audit, ITextProvider text)
    : IInvoiceService
{
    /// <summary>
    /// Area tag attached to every audit entry written by this service.
    /// </summary>
    private const string Area = "Invoices";

    /// <summary>
    /// Upper limit on lines per invoice, enforced in ValidateAsync and shown in its error message.
    /// </summary>
    public const int MaxLines = 200;

    /// <summary>
    /// Every permission check uses the "invoices" resource with an action of view, create, edit or
    /// delete.
    /// </summary>
    private bool Can(string action) => authz.Can("invoices", action);
    /// <summary>
    /// Read paths throw through Require, while write paths call Can and return a failed
    /// OperationResult instead.
    /// </summary>
    private void Require(string action) { if (!Can(action)) throw new PermissionDeniedException(text.Get("Err_Forbidden")); }

    public async Task<IReadOnlyList<InvoiceEntry>> SearchAsync(InvoiceQuery q)
    {
        Require("view");
        // The case lookup is built once so every invoice's case check below costs one dictionary
        // hit.
        var allCases = (await cases.GetAllAsync()).ToDictionary(c => c.Id);
        var filter = await access.GetFilterAsync();
        var settings = await ledger.TaxAsync();
        var paid = await ledger.PaidByInvoiceAsync();
        var clientNames = (await clients.GetAllAsync()).ToDictionary(c => c.Id, c => c.NameAr);
        var today = DateTime.Today;
        // An empty or whitespace search string leaves s empty, and the text filter then passes
        // everything.
        var s = q.Search?.Trim() ?? "";
        // Missing bounds widen to the full DateTime range; both bounds compare dates only, so To
        // of the 5th still includes invoices issued late on the 5th.
        var from = q.From?.Date ?? DateTime.MinValue;
        var to = q.To?.Date ?? DateTime.MaxValue;

        // Stored fields are filtered first; status, overdue and open filters run after projecting
        // to InvoiceEntry because they depend on paid amounts and today's date.
        return (await invoices.GetAllAsync())
            .Where(i => q.IncludeArchived || !i.IsArchived)
            .Where(i => !i.CaseId.HasValue || (allCases.TryGetValue(i.CaseId.Value, out var c) && filter(c)))
            .Where(i => i.IssueDate.Date >= from && i.IssueDate.Date <= to)
            .Where(i => !q.ClientId.HasValue || i.ClientId == q.ClientId)
            .Where(i => q.CaseId == null || i.CaseId == q.CaseId)
            .Where(i => q.ContractId == null || i.ContractId == q.ContractId)
            .Where(i => s.Length == 0
                || i.Number.Contains(s, StringComparison.OrdinalIgnoreCase)
                || (clientNames.GetValueOrDefault(i.ClientId) ?? "").Contains(s, StringComparison.OrdinalIgnoreCase)
                || i.Lines.Any(l => l.Description.Contains(s, StringComparison.OrdinalIgnoreCase)))
            .Select(i => FinanceLedger.Entry(i, i.CaseId is { } ci ? allCases.GetValueOrDefault(ci) : null, settings, paid, today))
            .Where(e => q.Status == null || e.Status == q.Status)
            .Where(e => !q.OverdueOnly || e.IsOverdue)
            .Where(e => !q.OpenOnly || (e.Invoice.State == InvoiceState.Issued && e.Remaining > 0))
            .OrderByDescending(e => e.Invoice.IssueDate).ThenByDescending(e => e.Invoice.CreatedAt)
            .ToList();
    }

    /// <summary>
    /// Returns null for three different cases: missing invoice, missing case, or denied case
    /// access. Only a denial on an existing case is audited.
    /// </summary>
    public async Task<InvoiceEntry?> GetAsync(Guid id)
    {
        Require("view");
        var i = await invoices.GetByIdAsync(id);
        if (i is null) return null;
        Case? c = null;
        // Invoices not tied to a case skip the access check entirely.
        if (i.CaseId is { } ci)
        {
            c = await cases.GetByIdAsync(ci);
            if (c is null || !await access.CanAccessAsync(c))
            {
                if (c is not null) await audit.LogAsync("AccessDenied", Area, text.Format("Audit_CaseAccessDenied", c.Number), i.Id.ToString(), null);
                return null;
            }
        }
        return FinanceLedger.Entry(i, c, await ledger.TaxAsync(), await ledger.PaidByInvoiceAsync(), DateTime.Today);
    }

    public async Task<OperationResult<Invoice>> SaveDraftAsync(Invoice i)
    {
        // A non-empty Id that matches nothing is treated as a create, and the invoice is then
        // given a fresh Id below.
        var existing = i.Id == Guid.Empty ? null : await invoices.GetByIdAsync(i.Id);
        if (!Can(existing is null ? "create" : "edit")) return OperationResult<Invoice>.Fail(text.Get("Err_Forbidden"));
        if (existing is not null)
        {
            // GetAsync runs Require("view"), so a caller with edit but no view permission gets an
            // exception here rather than a failed result.
            if (await GetAsync(existing.Id) is null) return OperationResult<Invoice>.Fail(text.Get("Err_NotFound"));
            if (existing.State != InvoiceState.Draft) return OperationResult<Invoice>.Fail(text.Get("Err_InvoiceLocked"));
            if (existing.IsArchived) return OperationResult<Invoice>.Fail(text.Get("Err_Archived"));
        }
        // Cleaning runs before validation so that trimmed descriptions, rounded prices and
        // date-only values are what get checked.
        Clean(i);
        var errors = await ValidateAsync(i, existing);
        errors.AddRange(await ValidateCustomFieldsAsync(i, existing));
        // Distinct collapses repeated messages, so three lines without descriptions produce a
        // single error.
        if (errors.Count > 0) return OperationResult<Invoice>.Fail([.. errors.Distinct()]);

        // Fields that only issuing may set are reset, so a caller cannot save a draft that already
        // carries a number, tax snapshot or issue stamp.
        i.State = InvoiceState.Draft;
        i.Number = "";
        i.TaxName = null;
        i.TaxPercent = null;
        i.IssuedAt = null;
        i.IsArchived = false;

        if (existing is null)
        {
            // New drafts are never linked to a contract installment; only IssueForInstallmentAsync
            // creates such links.
            i.Id = Guid.NewGuid();
            i.ContractId = null;
            i.InstallmentId = null;
            i.CreatedAt = DateTime.Now;
            i.CreatedBy = session.Current?.User.Id;
            await invoices.AddAsync(i);
            await audit.LogAsync("Create", Area, text.Format("Audit_InvoiceDraftCreated", Money.Format(Total(i, await ledger.TaxAsync()))), i.Id.ToString());
        }
        else
        {
            // Contract links, creation stamps and the archive flag are copied from the stored invoice,
            // ignoring whatever the caller sent.
            i.ContractId = existing.ContractId;
            i.InstallmentId = existing.InstallmentId;
            i.CreatedAt = existing.CreatedAt;
            i.CreatedBy = existing.CreatedBy;
            i.IsArchived = existing.IsArchived;
            i.UpdatedAt = DateTime.Now;
            i.UpdatedBy = session.Current?.User.Id;
            var changes = await describer.DescribeAsync(existing, i);
            var settings = await ledger.TaxAsync();
            var oldTotal = Total(existing, settings);
            var newTotal = Total(i, settings);
            // A total change is appended to the field diff so the audit shows old and new amounts
            // even when only line values moved.
            if (oldTotal != newTotal) changes = Join(changes, text.Format("Audit_InvoiceTotalChanged", Money.Format(oldTotal), Money.Format(newTotal)));
            await invoices.UpdateAsync(i);
            await audit.LogAsync("Update", Area, text.Format("Audit_InvoiceDraftUpdated", changes), i.Id.ToString());
        }
        // ربط المصروفات المفوترة (أو فكّها إن لم توجد) لتبقى بقية الأنظمة محجوزة على الفاتورة
        await SyncExpensesAsync(i, release: false);
        return OperationResult<Invoice>.Ok(i);
    }

    /// <summary>
    /// Issuing checks run in this order: permission, existence and access, archive, draft state,
    /// client, then a positive total; the first failure is the one returned.
    /// </summary>
    public async Task<OperationResult> IssueAsync(Guid id)
    {
        if (!Can("edit")) return OperationResult.Fail(text.Get("Err_Forbidden"));
        var i = await invoices.GetByIdAsync(id);
        if (i is null || await GetAsync(id) is null) return OperationResult.Fail(text.Get("Err_NotFound"));
        if (i.IsArchived) return OperationResult.Fail(text.Get("Err_Archived"));
        if (i.State != InvoiceState.Draft) return OperationResult.Fail(text.Get("Err_InvoiceLocked"));
        var client = await clients.GetByIdAsync(i.ClientId);
        // Drafts may keep an archived client, but issuing requires the client to be active.
        if (client is null || client.IsArchived) return OperationResult.Fail(text.Get("Err_ClientArchived"));
        var settings = await ledger.TaxAsync();
        // Totals are computed once and reused for the number check, the tax snapshot and the audit
        // text.
        var totals = FinanceLedger.Totals(i, settings);
        if (totals.Total <= 0) return OperationResult.Fail(text.Get("Err_InvoiceTotalPositive"));
        await IssueCoreAsync(i, totals);
        await invoices.UpdateAsync(i);
        await audit.LogAsync("Update", Area, text.Format("Audit_InvoiceIssued", i.Number, Money.Format(totals.Total)), i.Id.ToString());
        return OperationResult.Ok();
    }

    /// <summary>ترقيم الفاتورة وتجميد أسطرها وضريبتها وختمها بتاريخ الإصدار.</summary>
    private async Task IssueCoreAsync(Invoice i, InvoiceTotals totals)
    {
        // Takes the next number from the "invoices" sequence and freezes the tax name and percent;
        // a zero percent is stored as null for both fields.
        i.Number = await numbering.NextAsync("invoices");
        i.TaxName = totals.TaxPercent == 0 ? null : totals.TaxName;
        i.TaxPercent = totals.TaxPercent == 0 ? null : totals.TaxPercent;
        i.State = InvoiceState.Issued;
        i.IssuedAt = DateTime.Now;
        i.UpdatedAt = DateTime.Now;
        i.UpdatedBy = session.Current?.User.Id;
    }

    /// <summary>إنشاء وإصدار فاتورة فورية لدفعة شطب.</summary>
    public async Task<OperationResult<Invoice>> IssueForInstallmentAsync(Guid clientId, Guid? caseId, Guid contractId, Guid installmentId, string description, decimal amount, DateTime dueDate)
    {
        if (!Can("create")) return OperationResult<Invoice>.Fail(text.Get("Err_Forbidden"));
        var settings = await ledger.TaxAsync();
        // The default rate applies only when tax is enabled, and that same choice decides whether
        // the single line is taxable.
        var rate = settings.Enabled ? settings.DefaultRate : null;
        var i = new Invoice
        {
            Id = Guid.NewGuid(),
            ClientId = clientId,
            CaseId = caseId,
            ContractId = contractId,
            InstallmentId = installmentId,
            IssueDate = DateTime.Today,
            DueDate = dueDate.Date < DateTime.Today ? DateTime.Today : dueDate.Date,
            Lines = [new InvoiceLine { Description = description, Quantity = 1, UnitPrice = Money.Round(amount), Taxable = rate is not null }],
            TaxRateId = rate?.Id,
            CreatedAt = DateTime.Now,
            CreatedBy = session.Current?.User.Id
        };
        var totals = FinanceLedger.Totals(i, settings);
        // An amount that rounds to zero or less leaves a non-positive total and is rejected before
        // any number is allocated.
        if (totals.Total <= 0) return OperationResult<Invoice>.Fail(text.Get("Err_InvoiceTotalPositive"));
        await IssueCoreAsync(i, totals);
        await invoices.AddAsync(i);
        await audit.LogAsync("Create", Area, text.Format("Audit_InvoiceIssued", i.Number, Money.Format(totals.Total)), i.Id.ToString());
        return OperationResult<Invoice>.Ok(i);
    }

    /// <summary>
    /// Cancelling is idempotent for invoices that are already cancelled, allowed only for issued
    /// ones, needs a non-blank reason, and is refused while any payment exists.
    /// </summary>
    public async Task<OperationResult> CancelAsync(Guid id, string? reason)
    {
        if (!Can("delete")) return OperationResult.Fail(text.Get("Err_Forbidden"));
        var i = await invoices.GetByIdAsync(id);
        if (i is null || await GetAsync(id) is null) return OperationResult.Fail(text.Get("Err_NotFound"));
        if (i.State == InvoiceState.Cancelled) return OperationResult.Ok();
        if (i.State != InvoiceState.Issued) return OperationResult.Fail(text.Get("Err_InvoiceNotIssued"));
        if (string.IsNullOrWhiteSpace(reason)) return OperationResult.Fail(text.Get("Err_CancelReasonRequired"));
        // Invoices with no recorded payments are missing from the map and default to zero.
        var paid = (await ledger.PaidByInvoiceAsync()).GetValueOrDefault(id);
        if (paid > 0) return OperationResult.Fail(text.Format("Err_InvoiceHasPayments", Money.Format(paid)));
        i.State = InvoiceState.Cancelled;
        i.CancelReason = reason.Trim();
        i.CancelledAt = DateTime.Now;
        i.UpdatedAt = DateTime.Now;
        i.UpdatedBy = session.Current?.User.Id;
        // The invoice is saved as cancelled before its expenses and installment are released.
        await invoices.UpdateAsync(i);
        // إلغاء الفاتورة يُحرّر مصروفاتها (تصبح قابلة للفوترة من جديد) ودفعة الشطب المرتبطة
        await SyncExpensesAsync(i, release: true);
        await ReleaseInstallmentAsync(i);
        await audit.LogAsync("Disable", Area, text.Format("Audit_InvoiceCancelled", i.Number, i.CancelReason), i.Id.ToString());
        return OperationResult.Ok();
    }

    /// <summary>أرشفة مسودة (فاتورة غير صادرة). الصادرة تُلغى بدلاً من الأرشفة.</summary>
    public async Task<OperationResult> ArchiveDraftAsync(Guid id, string? reason)
    {
        if (!Can("delete")) return OperationResult.Fail(text.Get("Err_Forbidden"));
        var i = await invoices.GetByIdAsync(id);
        if (i is null || await GetAsync(id) is null) return OperationResult.Fail(text.Get("Err_NotFound"));
        if (i.State != InvoiceState.Draft) return OperationResult.Fail(text.Get("Err_InvoiceIssuedNoArchive"));
        if (i.IsArchived) return OperationResult.Ok();
        ArchiveRules.Archive(i, session.Current?.User.Id, reason);
        await invoices.UpdateAsync(i);
        // Releasing here makes the archived draft's expenses available for billing on other
        // invoices.
        await SyncExpensesAsync(i, release: true);
        await audit.LogAsync("Archive", Area, text.Format("Audit_InvoiceDraftArchived", reason ?? ""), i.Id.ToString());
        return OperationResult.Ok();
    }

    public async Task<OperationResult> RestoreDraftAsync(Guid id)
    {
        // Restoring is gated by the delete permission, the same one used for archiving, and a
        // draft that is not archived returns success.
        if (!Can("delete")) return OperationResult.Fail(text.Get("Err_Forbidden"));
        var i = await invoices.GetByIdAsync(id);
        if (i is null || await GetAsync(id) is null) return OperationResult.Fail(text.Get("Err_NotFound"));
        if (!i.IsArchived) return OperationResult.Ok();
        // لا يُعاد تجهيز فاتورة لمصروف قد يكون ضُمّ في فاتورة أخرى بعد الأرشفة
        foreach (var l in i.Lines.Where(l => l.ExpenseId is not null))
        {
            var e = await expenses.GetByIdAsync(l.ExpenseId!.Value);
            // The restore fails if any linked expense was removed, archived or claimed by another
            // invoice while this draft was archived.
            if (e is null || e.IsArchived || (e.InvoiceId is not null && e.InvoiceId != i.Id))
                return OperationResult.Fail(text.Get("Err_ExpenseAlreadyBilled"));
        }
        ArchiveRules.Restore(i);
        await invoices.UpdateAsync(i);
        // Re-claims the line expenses that the archive step released.
        await SyncExpensesAsync(i, release: false);
        await audit.LogAsync("RestoreArchived", Area, text.Get("Audit_InvoiceDraftRestored"), i.Id.ToString());
        return OperationResult.Ok();
    }

    /// <summary>يحجز المصروفات المسندة للفاتورة عليها (أو يحرّرها عند الإلغاء) — مصدر الحقيقة هو ربط الفاتورة.</summary>
    private async Task SyncExpensesAsync(Invoice i, bool release)
    {
        // On release the wanted set is empty, so every expense pointing at this invoice is
        // unlinked. Otherwise, with lines for expenses A and B and a previous link to C, A and B
        // are linked and C is freed.
        var wanted = release ? new HashSet<Guid>() : i.Lines.Where(l => l.ExpenseId is not null).Select(l => l.ExpenseId!.Value).ToHashSet();
        var all = await expenses.GetAllAsync();
        foreach (var e in all)
        {
            var wants = wanted.Contains(e.Id);
            // Only expenses whose link actually changes are written.
            if (wants && e.InvoiceId != i.Id) { e.InvoiceId = i.Id; await expenses.UpdateAsync(e); }
            else if (!wants && e.InvoiceId == i.Id) { e.InvoiceId = null; await expenses.UpdateAsync(e); }
        }
    }

    /// <summary>إلغاء فاتورة شطب يُعيد الدفعة إلى «بانتظار الفاتورة» ويفك ارتباطها بها.</summary>
    private async Task ReleaseInstallmentAsync(Invoice i)
    {
        // Returns without doing anything when the invoice has no contract or installment link, the
        // contract or installment is missing, or the installment now points at another invoice.
        if (i.ContractId is not { } cid || i.InstallmentId is not { } iid) return;
        if (await contracts.GetByIdAsync(cid) is not { } contract) return;
        var inst = contract.Installments.FirstOrDefault(x => x.Id == iid);
        if (inst is null || inst.InvoiceId != i.Id) return;
        inst.InvoiceId = null;
        await contracts.UpdateAsync(contract);
    }

    // ---------------- helpers ----------------

    private static decimal Total(Invoice i, TaxSettings settings) => FinanceLedger.Totals(i, settings).Total;

    /// <summary>
    /// Joins audit fragments with a middle dot: ("", "x") gives "x", and ("a", "b") gives "a · b".
    /// </summary>
    private static string Join(string a, string b) => string.IsNullOrEmpty(a) ? b : a + " · " + b;

    private static void Clean(Invoice i)
    {
        i.Notes = string.IsNullOrWhiteSpace(i.Notes) ? null : i.Notes.Trim();
        // An unset issue date becomes today, and time parts are dropped from both dates.
        i.IssueDate = i.IssueDate == default ? DateTime.Today : i.IssueDate.Date;
        i.DueDate = i.DueDate?.Date;
        i.Discount = Money.Round(i.Discount);
        i.Lines ??= [];
        foreach (var l in i.Lines)
        {
            l.Description = l.Description?.Trim() ?? "";
            l.UnitPrice = Money.Round(l.UnitPrice);
            // New lines get their own Ids here, so every line has one before it is validated or
            // stored.
            if (l.Id == Guid.Empty) l.Id = Guid.NewGuid();
        }
    }

    /// <summary>
    /// Collects every error instead of stopping at the first, and it also changes the invoice: it
    /// may clear the tax rate, clear taxable flags and reprice expense lines.
    /// </summary>
    private async Task<List<string>> ValidateAsync(Invoice i, Invoice? existing)
    {
        var errors = new List<string>();

        // العميل: أرشفته تمنع الجديد وتُبقي القائم
        var client = await clients.GetByIdAsync(i.ClientId);
        // An archived client, case or disabled category is rejected only when it is newly chosen;
        // drafts already holding it keep it.
        if (client is null) errors.Add(text.Get("Err_ClientRequired"));
        else if (client.IsArchived && existing?.ClientId != i.ClientId) errors.Add(text.Get("Err_ClientArchived"));

        if (i.CaseId is { } caseId)
        {
            var c = await cases.GetByIdAsync(caseId);
            // An inaccessible case gives the same error as a missing one, so the message does not
            // reveal that the case exists.
            if (c is null || !await access.CanAccessAsync(c)) errors.Add(text.Get("Err_CaseRequired"));
            else if (c.ClientId != i.ClientId) errors.Add(text.Get("Err_CaseClientMismatch"));
            else if (c.IsArchived && existing?.CaseId != caseId) errors.Add(text.Get("Err_CaseArchived"));
        }
        // التصنيف: قائمة قابلة للتخصيص تقبل الفراغ
        if (i.CategoryId is { } catId)
        {
            var cat = await lookups.GetItemAsync("InvoiceCategories", catId);
            if (cat is null) errors.Add(text.Get("Err_NotFound"));
            else if (!cat.IsActive && existing?.CategoryId != catId) errors.Add(text.Get("Err_ValueDisabled"));
        }

        // A due date on the issue date is allowed; only an earlier one fails.
        if (i.DueDate is { } due && due < i.IssueDate) errors.Add(text.Get("Err_DueBeforeIssue"));

        // الأسطر: عدد محدود ولكل منها وصف وكمية موجبة وسعر غير سالب
        if (i.Lines.Count == 0) errors.Add(text.Get("Err_InvoiceNeedsLine"));
        if (i.Lines.Count > MaxLines) errors.Add(text.Format("Err_TooManyLines", MaxLines));
        foreach (var l in i.Lines)
        {
            if (l.Description.Length == 0) errors.Add(text.Get("Err_LineDescriptionRequired"));
            if (l.Description.Length > 500) errors.Add(text.Format("Err_NameTooLong", 500));
            if (l.Quantity <= 0) errors.Add(text.Get("Err_LineQuantityPositive"));
            if (l.UnitPrice < 0) errors.Add(text.Get("Err_AmountNegative"));
        }

        var gross = i.Lines.Sum(l => l.Amount);
        // The discount must be between zero and the sum of line amounts; for lines totalling 100,
        // a discount of 120 fails.
        if (i.Discount < 0 || i.Discount > gross) errors.Add(text.Get("Err_DiscountRange"));

        var settings = await ledger.TaxAsync();
        if (i.TaxRateId is { } rateId)
        {
            // When tax is disabled, a chosen rate is cleared silently rather than reported as an
            // error.
            if (!settings.Enabled) i.TaxRateId = null;
            else
            {
                var rate = settings.Find(rateId);
                if (rate is null || !rate.IsActive) errors.Add(text.Get("Err_TaxRateInvalid"));
            }
        }
        // بلا ضريبة على الفاتورة لا يكون أي سطر خاضعاً
        if (i.TaxRateId is null) foreach (var l in i.Lines) l.Taxable = false;

        // المصروفات المفوترة: لكل منها ووصفها وقيمتها، ولا تُفوتر مرتين
        var seenExpenses = new HashSet<Guid>();
        foreach (var l in i.Lines.Where(l => l.ExpenseId is not null))
        {
            var e = await expenses.GetByIdAsync(l.ExpenseId!.Value);
            if (e is null || e.IsArchived || !e.Billable) { errors.Add(text.Get("Err_ExpenseNotBillable")); continue; }
            // Fails when an expense appears twice on this invoice or is already linked to a
            // different invoice.
            if ((!seenExpenses.Add(e.Id)) || (e.InvoiceId is { } other && other != i.Id && other != existing?.Id))
                errors.Add(text.Get("Err_ExpenseAlreadyBilled"));
            if (e.ClientId != i.ClientId) errors.Add(text.Get("Err_ExpenseClientMismatch"));
            // Expense lines always bill exactly the expense amount, whatever quantity and price
            // the caller sent.
            l.Quantity = 1;
            l.UnitPrice = e.Amount;
        }

        return errors;
    }

    private async Task<IReadOnlyList<string>> ValidateCustomFieldsAsync(Invoice i, Invoice? existing)
    {
        // Inactive definitions are loaded too so that their stored values can be preserved.
        var all = await customFields.GetDefinitionsAsync("invoices", true);
        i.CustomFields ??= new Dictionary<string, string>();
        // الحقول المعطلة تحتفظ بقيمتها المحفوظة ولا تُعدَّل
        foreach (var d in all.Where(d => !d.IsActive))
        {
            var key = d.Id.ToString();
            // Values for inactive fields come only from the stored invoice; a new draft cannot set
            // them.
            if (existing is not null && existing.CustomFields.TryGetValue(key, out var value)) i.CustomFields[key] = value;
            else i.CustomFields.Remove(key);
        }
        // ToList takes a snapshot of the keys, because removing entries while enumerating the
        // dictionary would throw. Keys that match no definition are dropped.
        foreach (var key in i.CustomFields.Keys.Where(k => all.All(d => d.Id.ToString() != k)).ToList())
            i.CustomFields.Remove(key);
        // Only active definitions are validated, so preserved values for inactive fields never
        // cause errors.
        return customFields.ValidateValues(all.Where(d => d.IsActive), i.CustomFields);
    }
}
