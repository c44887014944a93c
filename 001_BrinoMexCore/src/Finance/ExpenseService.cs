/*
 * Runs the expense workflows: search, single lookup, create, update, archive and restore, each
 * passing through the same permission, case-access, validation and audit steps. Read paths call
 * Require, which throws when permission is missing; write paths call Can and return a failed
 * OperationResult instead. Writes first run Clean, then ValidateAsync and
 * ValidateCustomFieldsAsync, and persist only when no errors were gathered. Update, archive and
 * restore reuse GetAsync as their case-access check. This means they also need the view
 * permission, and a missing view permission raises the exception rather than a failed result.
 */
using BrinoMex.Core.Abstractions;
using BrinoMex.Core.Audit;
using BrinoMex.Core.Cases;
using BrinoMex.Core.Clients;
using BrinoMex.Core.Common;
using BrinoMex.Core.Configuration;
using BrinoMex.Core.CustomFields;
using BrinoMex.Core.Files;
using BrinoMex.Core.Security;
using BrinoMex.Core.Staff;

namespace BrinoMex.Core.Finance;

public sealed class ExpenseService : IExpenseService
{
    private IRepository<Expense> _expenses;
    private IRepository<BrinoMex.Core.Cases.Case> _cases;
    private IRepository<Client> _clients;
    private IRepository<StaffMember> _staff;
    private IAttachmentStore _store;
    private ILookupService _lookups;
    private ICaseAccessPolicy _access;
    private IAuthorizationService _authz;
    private IUserSession _session;
    private ICustomFieldService _customFields;
    private AuditChangeDescriber _describer;
    private IAuditService _audit;
    private ITextProvider _text;
    public ExpenseService(IRepository<Expense> expenses, IRepository<BrinoMex.Core.Cases.Case> cases, IRepository<Client> clients, IRepository<StaffMember> staff, IAttachmentStore store, ILookupService lookups, ICaseAccessPolicy access, IAuthorizationService authz, IUserSession session, ICustomFieldService customFields, AuditChangeDescriber describer, IAuditService audit, ITextProvider text)
    {
        _expenses = expenses;
        _cases = cases;
        _clients = clients;
        _staff = staff;
        _store = store;
        _lookups = lookups;
        _access = access;
        _authz = authz;
        _session = session;
        _customFields = customFields;
        _describer = describer;
        _audit = audit;
        _text = text;
    }

    /// <summary>
    /// Area label attached to every audit entry written by this service.
    /// </summary>
    private const string Area = "Expenses";

    private bool Can(string action) => _authz.Can("expenses", action);

    /// <summary>
    /// Used by read paths, where a missing permission surfaces as PermissionDeniedException instead
    /// of a failed result.
    /// </summary>
    private void Require(string action)
    {
        if (!Can(action))
        {
            throw new PermissionDeniedException(_text.Get("Err_Forbidden"));
        }
    }

    public async Task<IReadOnlyList<ExpenseEntry>> SearchAsync(ExpenseQuery q)
    {
        Require("view");
        // All cases are loaded once into a dictionary so each expense's case lookup and access
        // filter run in memory.
        IReadOnlyList<BrinoMex.Core.Cases.Case> allCases = await _cases.GetAllAsync();
        Dictionary<Guid, BrinoMex.Core.Cases.Case> byId = allCases.ToDictionary(c => c.Id);
        Func<BrinoMex.Core.Cases.Case, bool> filter = await _access.GetFilterAsync();
        string s = q.Search?.Trim() ?? "";
        // Bounds are reduced to whole days, and expense dates are compared by Date too. With From
        // and To set to the same day, every expense on that day passes whatever its time. A
        // missing bound becomes MinValue or MaxValue, so it never excludes anything.
        DateTime from = q.From?.Date ?? DateTime.MinValue, to = q.To?.Date ?? DateTime.MaxValue;
        // An expense linked to a case passes only if that case exists in the loaded set and the
        // access filter accepts it. Unlinked expenses always pass. UnbilledOnly also drops
        // archived rows even when IncludeArchived is set. Text search matches the description or
        // the case number, ignoring case. Results are newest first, with creation time as the
        // tie-breaker.
        return (await _expenses.GetAllAsync()).Where(e => q.IncludeArchived || !e.IsArchived)
            .Where(delegate (Expense e) { return e.CaseId == null || (byId.TryGetValue(e.CaseId.Value, out var c) && filter(c)); })
            .Where(delegate (Expense e) { return e.Date.Date >= from && e.Date.Date <= to; })
            .Where(delegate (Expense e) { return !q.CategoryId.HasValue || e.CategoryId == q.CategoryId; })
            .Where(delegate (Expense e) { return !q.CaseId.HasValue || e.CaseId == q.CaseId; })
            .Where(delegate (Expense e) { return !q.ClientId.HasValue || e.ClientId == q.ClientId; })
            .Where(delegate (Expense e) { return !q.UnbilledOnly || (e.Billable && !e.IsBilled && !e.IsArchived); })
            .Select(delegate (Expense e) { return new ExpenseEntry(e, e.CaseId.HasValue ? byId.GetValueOrDefault(e.CaseId.Value) : null); })
            .Where(delegate (ExpenseEntry x) { return s.Length == 0 || ((x.Expense.Description?.Contains(s, StringComparison.OrdinalIgnoreCase) ?? false) || (x.Case?.Number.Contains(s, StringComparison.OrdinalIgnoreCase) ?? false)); })
            .OrderByDescending(delegate (ExpenseEntry x) { return x.Expense.Date; })
            .ThenByDescending(delegate (ExpenseEntry x) { return x.Expense.CreatedAt; }).ToList();
    }

    public async Task<ExpenseEntry?> GetAsync(Guid id)
    {
        Require("view");
        var e = await _expenses.GetByIdAsync(id);
        if (e == null) { return null; }
        // An expense without a case needs no access check. A linked case that is missing or
        // inaccessible hides the expense by returning null. Only the inaccessible-case branch
        // writes an AccessDenied audit entry.
        Case? c = null;
        if (e.CaseId is { } cid)
        {
            c = await _cases.GetByIdAsync(cid);
            if (c == null || !await _access.CanAccessAsync(c))
            {
                if (c != null) { await _audit.LogAsync("AccessDenied", Area, _text.Format("Audit_CaseAccessDenied", c.Number), e.Id.ToString()); }
                return null;
            }
        }
        return new ExpenseEntry(e, c);
    }

    public async Task<OperationResult<Expense>> CreateAsync(Expense e, string? receiptPath)
    {
        if (!Can("create")) { return OperationResult<Expense>.Fail(_text.Get("Err_Forbidden")); }
        // Clean runs before validation, so the checks see the trimmed description, the defaulted
        // date and the rounded amount.
        Clean(e);
        var errors = await ValidateAsync(e, null, receiptPath);
        errors.AddRange(await ValidateCustomFieldsAsync(e, null));
        // Distinct collapses repeated messages, such as Err_NotFound raised by both the category
        // and the staff check.
        if (errors.Count > 0) { return OperationResult<Expense>.Fail(errors.Distinct().ToArray()); }
        // Identity, invoice link, audit stamps and archive state are set here, overriding any
        // values the caller supplied. The receipt is stored only after validation passes, so
        // rejected input never reaches the attachment store.
        e.Id = Guid.NewGuid();
        e.InvoiceId = null;
        e.ReceiptFile = receiptPath == null ? null : await _store.SaveAsync(receiptPath, "expenses", "Attachments");
        e.CreatedAt = DateTime.Now;
        e.CreatedBy = _session.Current?.User.Id;
        e.IsArchived = false;
        await _expenses.AddAsync(e);
        await _audit.LogAsync("Create", Area, _text.Format("Audit_ExpenseCreated", Money.Format(e.Amount), e.Date.ToString("dd/MM/yyyy")), e.Id.ToString());
        return OperationResult<Expense>.Ok(e);
    }

    public async Task<OperationResult> UpdateAsync(Expense e, string? newReceiptPath)
    {
        if (!Can("edit")) { return OperationResult.Fail(_text.Get("Err_Forbidden")); }
        var existing = await _expenses.GetByIdAsync(e.Id);
        // The GetAsync call is the case-access gate. It returns null for an expense whose case the
        // user cannot reach, so such an expense looks not found.
        if (existing == null || await GetAsync(e.Id) == null) { return OperationResult.Fail(_text.Get("Err_NotFound")); }
        if (existing.IsArchived) { return OperationResult.Fail(_text.Get("Err_Archived")); }
        if (existing.IsBilled) { return OperationResult.Fail(_text.Get("Err_ExpenseBilled")); }
        Clean(e);
        var errors = await ValidateAsync(e, existing, newReceiptPath);
        errors.AddRange(await ValidateCustomFieldsAsync(e, existing));
        if (errors.Count > 0) { return OperationResult.Fail(errors.Distinct().ToArray()); }
        // Invoice link, creation stamps and archive flag are copied from the stored record so an edit
        // cannot change them. Without a new receipt path, the existing receipt file is kept.
        e.InvoiceId = existing.InvoiceId;
        e.ReceiptFile = newReceiptPath == null ? existing.ReceiptFile : await _store.SaveAsync(newReceiptPath, "expenses", "Attachments");
        e.CreatedAt = existing.CreatedAt; e.CreatedBy = existing.CreatedBy;
        e.IsArchived = existing.IsArchived;
        e.UpdatedAt = DateTime.Now; e.UpdatedBy = _session.Current?.User.Id;
        // The change description is built from the stored record and the edited one before the
        // update is saved. A receipt replacement is appended with a " · " separator, or stands
        // alone when nothing else changed.
        string changes = await _describer.DescribeAsync(existing, e);
        if (newReceiptPath != null) { changes = string.IsNullOrEmpty(changes) ? _text.Get("Audit_AttachmentReplaced") : changes + " · " + _text.Get("Audit_AttachmentReplaced"); }
        await _expenses.UpdateAsync(e);
        await _audit.LogAsync("Update", Area, _text.Format("Audit_ExpenseUpdated", e.Date.ToString("dd/MM/yyyy"), changes), e.Id.ToString());
        return OperationResult.Ok();
    }

    public async Task<OperationResult> ArchiveAsync(Guid id, string? reason)
    {
        if (!Can("delete")) { return OperationResult.Fail(_text.Get("Err_Forbidden")); }
        var e = await _expenses.GetByIdAsync(id);
        if (e == null || await GetAsync(id) == null) { return OperationResult.Fail(_text.Get("Err_NotFound")); }
        // Archiving an already archived expense succeeds without a new audit entry. Billed
        // expenses are refused with a general message and a specific reason.
        if (e.IsArchived) { return OperationResult.Ok(); }
        if (e.IsBilled) { return OperationResult.Fail(_text.Get("Err_ArchiveBlocked"), _text.Get("Block_ExpenseBilled")); }
        ArchiveRules.Archive(e, _session.Current?.User.Id, reason);
        await _expenses.UpdateAsync(e);
        await _audit.LogAsync("Archive", Area, _text.Format("Audit_ExpenseArchived", Money.Format(e.Amount), reason ?? ""), e.Id.ToString());
        return OperationResult.Ok();
    }

    public async Task<OperationResult> RestoreAsync(Guid id)
    {
        if (!Can("delete")) { return OperationResult.Fail(_text.Get("Err_Forbidden")); }
        var e = await _expenses.GetByIdAsync(id);
        if (e == null || await GetAsync(id) == null) { return OperationResult.Fail(_text.Get("Err_NotFound")); }
        // Restoring an expense that is not archived is a silent success. Unlike archiving, restore
        // does not check IsBilled.
        if (!e.IsArchived) { return OperationResult.Ok(); }
        ArchiveRules.Restore(e);
        await _expenses.UpdateAsync(e);
        await _audit.LogAsync("RestoreArchived", Area, _text.Format("Audit_ExpenseRestored", Money.Format(e.Amount)), e.Id.ToString());
        return OperationResult.Ok();
    }

    private static void Clean(Expense e)
    {
        e.Description = string.IsNullOrWhiteSpace(e.Description) ? null : e.Description.Trim();
        // A default date becomes today, and any time of day is dropped, so validation and search
        // compare whole days.
        e.Date = e.Date == default ? DateTime.Today : e.Date.Date;
        e.Amount = Money.Round(e.Amount);
    }

    private async Task<List<string>> ValidateAsync(Expense e, Expense? existing, string? receiptPath)
    {
        var errors = new List<string>();
        if (e.Amount <= 0) { errors.Add(_text.Get("Err_AmountPositive")); }
        if (e.Date.Date > DateTime.Today) { errors.Add(_text.Get("Err_DateFuture")); }
        if ((e.Description?.Length ?? 0) > 4000) { errors.Add(_text.Format("Err_NameTooLong", 4000)); }

        if (e.CategoryId == null) { errors.Add(_text.Get("Err_ExpenseCategoryRequired")); }
        // A disabled lookup value is rejected only when it differs from the value the stored
        // record already had. Edits can therefore keep an old, now-disabled category or payment
        // method. A null id is skipped, which is why the category has its own required check
        // above.
        async Task CheckList(string list, Guid? id, Guid? current)
        {
            if (id is not Guid v) { return; }
            var it = await _lookups.GetItemAsync(list, v);
            if (it == null) { errors.Add(_text.Get("Err_NotFound")); }
            else if (!it.IsActive && v != current) { errors.Add(_text.Get("Err_ValueDisabled")); }
        }
        await CheckList("ExpenseCategories", e.CategoryId, existing?.CategoryId);
        await CheckList("PaymentMethods", e.MethodId, existing?.MethodId);
        // The same keep-the-old-value rule applies to the payer. An inactive or archived staff
        // member is accepted only if already recorded as the payer.
        if (e.PaidById is Guid pid)
        {
            var st = await _staff.GetByIdAsync(pid);
            if (st == null) { errors.Add(_text.Get("Err_NotFound")); }
            else if ((!st.IsActive || st.IsArchived) && existing?.PaidById != pid)
            {
                errors.Add(_text.Format("Err_StaffInactive", st.NameAr));
            }
        }

        // When a case is linked, the client is overwritten with the case's client. This happens
        // during validation, even if other errors follow. The client is checked on its own only
        // when there is no case.
        if (e.CaseId is Guid caseId)
        {
            var c = await _cases.GetByIdAsync(caseId);
            if (c == null || !await _access.CanAccessAsync(c)) { errors.Add(_text.Get("Err_CaseRequired")); }
            else
            {
                if (c.IsArchived && existing?.CaseId != caseId) { errors.Add(_text.Get("Err_CaseArchived")); }
                e.ClientId = c.ClientId;
            }
        }
        else if (e.ClientId is Guid cid)
        {
            var c = await _clients.GetByIdAsync(cid);
            if (c == null) { errors.Add(_text.Get("Err_NotFound")); }
            else if (c.IsArchived && existing?.ClientId != cid) { errors.Add(_text.Get("Err_ClientArchived")); }
        }

        // Runs after the case branch, so a billable expense linked to a case gets its client from
        // that case and passes.
        if (e.Billable && e.ClientId == null) { errors.Add(_text.Get("Err_BillableNeedsClient")); }

        if (receiptPath != null)
        {
            // The receipt must exist on disk and be no larger than 209715200 bytes.
            if (!System.IO.File.Exists(receiptPath)) { errors.Add(_text.Get("Err_FileNotFound")); }
            else if (new System.IO.FileInfo(receiptPath).Length > 209715200L) { errors.Add(_text.Get("Err_FileTooLarge")); }
        }
        return errors;
    }

    private async Task<IReadOnlyList<string>> ValidateCustomFieldsAsync(Expense e, Expense? existing)
    {
        // The returned definitions can include inactive ones, and the loop below handles those.
        var all = await _customFields.GetDefinitionsAsync("expenses", true);
        e.CustomFields ??= new Dictionary<string, string>();
        // Values of inactive fields cannot be set by the caller. If the stored record has a value,
        // it is restored; otherwise the key is removed. For example, an inactive field stored as
        // "A" and submitted as "B" is written back as "A".
        foreach (var d in all.Where(d => !d.IsActive))
        {
            string k = d.Id.ToString();
            if (existing?.CustomFields.TryGetValue(k, out var old) == true) { e.CustomFields[k] = old; }
            else { e.CustomFields.Remove(k); }
        }
        // Keys that match no definition are dropped. ToList takes a copy of the keys first,
        // because removing entries while enumerating the dictionary would throw. Only active
        // definitions are then validated.
        foreach (string k in e.CustomFields.Keys.Where(k => all.All(d => d.Id.ToString() != k)).ToList()) { e.CustomFields.Remove(k); }
        return _customFields.ValidateValues(all.Where(d => d.IsActive), e.CustomFields);
    }
}
