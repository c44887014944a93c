/*
 * Coordinates the contract lifecycle over repositories for contracts, invoices, cases and clients.
 * Every public method checks the "contracts" module permission first. Most then call GetAsync,
 * which also applies the linked case's access rules. Reads go through FinanceAsync and Build: all
 * invoices and ledger totals load once, then each schedule row is matched to its issued invoice to
 * derive paid, remaining and a status. Writes normalize input with Clean, collect every error from
 * ValidateAsync and ValidateCustomFieldsAsync, and persist only when that list is empty, then
 * write an audit entry under one area.
 */
using BrinoMex.Core.Abstractions;
using BrinoMex.Core.Audit;
using BrinoMex.Core.Cases;
using BrinoMex.Core.Clients;
using BrinoMex.Core.Common;
using BrinoMex.Core.CustomFields;
using BrinoMex.Core.Configuration;
using BrinoMex.Core.Files;
using BrinoMex.Core.Security;

namespace BrinoMex.Core.Finance;

/// <summary>
/// Contracts. Contracts are handled much like cases. There is
/// CRUD with no hard deletion: cancellation needs a reason, and archiving runs the usual blocker
/// check. On top of that sits a lifecycle (active → expired by date), an optional attachment,
/// and an installment schedule where the user can issue an invoice for each row.
///
/// Access: a contract linked to a case sits behind that case's standard assignment rules.
/// This is the same <see cref="ICaseAccessPolicy"/> that guards the case record
/// itself, with nothing added per contract. A standalone contract (no case) only needs the
/// module permission.
///
/// Renewal keeps the old contract in place. <see cref="Contract.RenewedFromId"/>
/// just links the new record back to the one it superseded.
/// </summary>
public sealed class ContractService(
    IRepository<Contract> contracts,
    IRepository<Invoice> invoices,
    IRepository<Case> cases,
    IRepository<Client> clients,
    IInvoiceService invoiceService,
    FinanceLedger ledger,
    IAttachmentStore store,
    INumberingService numbering,
    ILookupService lookups,
    ICaseAccessPolicy access,
    IAuthorizationService authz,
    IUserSession session,
    ICustomFieldService customFields,
    AuditChangeDescriber describer,
    IAuditService audit,
    ITextProvider text) : IContractService
{
    /// <summary>
    /// Area name passed to every audit entry this service writes, so all contract events group
    /// together.
    /// </summary>
    private const string Area = "Contracts";

    /// <summary>How many installment rows a contract schedule can carry.</summary>
    public const int MaxInstallments = 120;

    /// <summary>
    /// Every permission check is scoped to the "contracts" module; the actions used below are view,
    /// create, edit and delete.
    /// </summary>
    private bool Can(string action) => authz.Can("contracts", action);
    private void Require(string action)
    {
        // Unlike Can, a failed check here throws PermissionDeniedException instead of returning a
        // failed result. Write methods that call GetAsync for their access check therefore also
        // need view permission, or they throw.
        if (!Can(action))
        {
            throw new PermissionDeniedException(text.Get("Err_Forbidden"));
        }
    }

    /// <summary>
    /// Cancellation always wins over the date. "Expired" simply means a fixed end
    /// date in the past relative to today.
    /// </summary>
    public static ContractStatus StatusOf(Contract c, DateTime today) => c switch
    {
        _ when c.IsCancelled => ContractStatus.Cancelled,
        { EndDate: { } end } when end.Date < today => ContractStatus.Expired,
        _ => ContractStatus.Active,
    };

    /// <summary>
    /// Each schedule row derives its progress from the single issued invoice it is
    /// bound to (if any). Without one, the row is pending or overdue by its due date, or cancelled
    /// with the contract. With one, it is partially paid or paid according to the ledger totals.
    /// </summary>
    internal static ContractEntry Build(Contract c, Case? cs, IReadOnlyDictionary<Guid, Invoice> invoiceMap,
        IReadOnlyDictionary<Guid, decimal> remainingMap, IReadOnlyDictionary<Guid, decimal> paidMap, DateTime today)
    {
        // Rows are ordered by due date so the list reads chronologically; the same ordering gives
        // the installment number used when invoicing.
        var installments = c.Installments.OrderBy(i => i.DueDate).Select(i =>
        {
            // Only an invoice that is found and in the Issued state counts; a bound id pointing at
            // a missing or non-issued invoice leaves the row treated as uninvoiced.
            var inv = i.InvoiceId is { } iid && invoiceMap.TryGetValue(iid, out var found) && found.State == InvoiceState.Issued
                ? found : null;
            var paid = inv is null ? 0 : Money.Round(paidMap.GetValueOrDefault(inv.Id));
            // Without an invoice the whole row amount is still owed unless the contract is
            // cancelled; with one, the ledger's remaining figure is used, clamped at zero so an
            // overpayment never shows as negative.
            var remaining = inv is null
                ? (c.IsCancelled ? 0 : i.Amount)
                : Math.Max(0, remainingMap.GetValueOrDefault(inv.Id));
            // Checks run in order, so cancellation beats everything for uninvoiced rows and a
            // settled balance beats partial payment. Example: a 500 row with an issued invoice,
            // 300 paid and 200 remaining is PartiallyPaid; an uninvoiced row due today is Overdue,
            // since only a due date strictly after today is Pending.
            var status = inv is null && c.IsCancelled ? InstallmentStatus.Cancelled
                : remaining <= 0 ? InstallmentStatus.Paid
                : paid > 0 ? InstallmentStatus.PartiallyPaid
                : i.DueDate.Date > today ? InstallmentStatus.Pending
                : InstallmentStatus.Overdue;
            return new InstallmentInfo(i, inv?.Number, paid, remaining, status);
        }).ToList();

        // The contract status comes from StatusOf with the same today, so row and contract
        // statuses are computed against one date.
        return new ContractEntry(c, cs, StatusOf(c, today), installments);
    }

    private async Task<(Dictionary<Guid, Invoice> Invoices, Dictionary<Guid, decimal> Remaining,
        Dictionary<Guid, decimal> Paid)> FinanceAsync()
    {
        // Everything is loaded in full and keyed by invoice id, so Build can resolve each row by
        // dictionary lookup instead of a query per installment.
        var all = await invoices.GetAllAsync();
        var map = all.ToDictionary(i => i.Id);
        var remaining = await ledger.RemainingByInvoiceAsync();
        var paid = await ledger.PaidByInvoiceAsync();
        return (map, remaining, paid);
    }

    public async Task<IReadOnlyList<ContractEntry>> SearchAsync(ContractQuery q)
    {
        // Require throws here, so a user without view permission gets an exception rather than an
        // empty list.
        Require("view");
        // Cases and client names are loaded once into dictionaries because every contract is
        // checked against its case and matched by client name below.
        var allCases = (await cases.GetAllAsync()).ToDictionary(c => c.Id);
        var filter = await access.GetFilterAsync();
        var clientNames = (await clients.GetAllAsync()).ToDictionary(c => c.Id, c => c.NameAr);
        var (invoiceMap, remaining, paid) = await FinanceAsync();
        var today = DateTime.Today;
        // A null or blank search becomes an empty string, which matches every contract in the text
        // filter.
        var s = q.Search?.Trim() ?? "";

        // A contract linked to a case is kept only if that case still exists and passes the access
        // filter; standalone contracts skip that check. Text search covers number, title and
        // client name, ignoring case, and results run newest start date first, then newest
        // creation.
        return (await contracts.GetAllAsync())
            .Where(c => q.IncludeArchived || !c.IsArchived)
            .Where(c => c.CaseId is not { } cid || (allCases.TryGetValue(cid, out var cs) && filter(cs)))
            .Where(c => q.ClientId is null || c.ClientId == q.ClientId)
            .Where(c => q.CaseId is null ? true : (c.CaseId == q.CaseId && q.CaseId is not null))
            .Where(c => q.TypeId is null ? true : (c.TypeId == q.TypeId && q.TypeId is not null))
            .Where(c => q.Status is not { } st || StatusOf(c, today) == st)
            .Where(c => s.Length == 0
                || c.Number.Contains(s, StringComparison.OrdinalIgnoreCase)
                || c.Title.Contains(s, StringComparison.OrdinalIgnoreCase)
                || clientNames.GetValueOrDefault(c.ClientId, "").Contains(s, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(c => c.StartDate).ThenByDescending(c => c.CreatedAt)
            .Select(c =>
            {
                // The case is looked up again only to pass it to Build; every contract reaching
                // here already passed the case filter.
                var cs = c.CaseId is { } cid ? allCases.GetValueOrDefault(cid) : null;
                return Build(c, cs, invoiceMap, remaining, paid, today);
            })
            .ToList();
    }

    public async Task<ContractEntry?> GetAsync(Guid id)
    {
        // Returns null both for an unknown id and for a contract whose case is missing or
        // inaccessible; the write methods rely on this as their case-access check.
        Require("view");
        var c = await contracts.GetByIdAsync(id);
        if (c is null) return null;

        Case? cs = null;
        if (c.CaseId is { } cid)
        {
            cs = await cases.GetByIdAsync(cid);
            // A missing case also hides the contract, but only a real case the user may not open
            // is audited as an access denial.
            if (cs is null || !await access.CanAccessAsync(cs))
            {
                if (cs is not null)
                {
                    await audit.LogAsync("AccessDenied", Area, text.Format("Audit_CaseAccessDenied", cs.Number), c.Id.ToString());
                }
                return null;
            }
        }

        // Financial data is loaded only after access is confirmed.
        var (invoiceMap, remaining, paid) = await FinanceAsync();
        return Build(c, cs, invoiceMap, remaining, paid, DateTime.Today);
    }

    public async Task<OperationResult<Contract>> CreateAsync(Contract c, string? filePath)
    {
        // Write methods report a missing permission as a failed result rather than throwing.
        if (!Can("create")) return OperationResult<Contract>.Fail(text.Get("Err_Forbidden"));

        // Clean runs first so validation sees trimmed text, date-only values, rounded amounts and
        // an id on every row.
        Clean(c);
        // A pasted row is only ever a template. Whatever invoice an
        // existing contract already had bound to it has no meaning here.
        foreach (var i in c.Installments)
        {
            i.InvoiceId = null;
        }

        // Passing null as existing tells ValidateAsync this is a new record, which turns on the
        // stricter checks for archived clients and renewal sources.
        var errors = await ValidateAsync(c, null, filePath);

        // Custom fields validate with the record itself.
        errors.AddRange(await ValidateCustomFieldsAsync(c, null));

        // Errors from both validators are merged and de-duplicated, so a message raised twice
        // appears once.
        if (errors.Count > 0) return OperationResult<Contract>.Fail([.. errors.Distinct()]);

        // The number is drawn only after validation succeeds, so rejected submissions never
        // consume a contract number, and the attachment is stored only once the record is going to
        // be saved.
        c.Id = Guid.NewGuid();
        c.Number = await numbering.NextAsync("contracts");
        c.File = filePath is null ? null : await store.SaveAsync(filePath, "contracts", "Attachments");
        // Flags are reset whatever the caller sent, so a new contract always starts active and
        // unarchived.
        c.IsCancelled = false;
        c.IsArchived = false;
        c.CreatedAt = DateTime.Now;
        c.CreatedBy = session.Current?.User.Id;
        await contracts.AddAsync(c);
        await audit.LogAsync("Create", Area, text.Format("Audit_ContractCreated", c.Number, c.Title), c.Id.ToString());
        return OperationResult<Contract>.Ok(c);
    }

    public async Task<OperationResult> UpdateAsync(Contract c, string? newFilePath)
    {
        if (!Can("edit")) return OperationResult.Fail(text.Get("Err_Forbidden"));

        // The raw record is read for comparison, while GetAsync is called only for its case-access
        // check; a contract the user cannot see is reported as not found.
        var existing = await contracts.GetByIdAsync(c.Id);
        if (existing is null || await GetAsync(c.Id) is null)
            return OperationResult.Fail(text.Get("Err_NotFound"));
        // Archived contracts must be restored before editing, and cancelled ones cannot be edited
        // at all.
        if (existing.IsArchived) return OperationResult.Fail(text.Get("Err_Archived"));
        if (existing.IsCancelled) return OperationResult.Fail(text.Get("Err_ContractCancelled"));

        Clean(c);

        // A contract's client is part of its identity. Pinning it here rather than
        // just leaving the form's control locked keeps this enforced for any other caller too.
        c.ClientId = existing.ClientId;

        // A row already bound to an invoice keeps its date, amount and invoice.
        // Editing them afterwards would just make the two disagree. Adding new rows is fine.
        foreach (var locked in existing.Installments.Where(i => i.InvoiceId is not null))
        {
            // A locked row the caller dropped is put back and one the caller changed is reset, so
            // invoiced rows always survive an edit unchanged.
            var row = c.Installments.FirstOrDefault(i => i.Id == locked.Id);
            if (row is null)
            {
                c.Installments.Add(new ContractInstallment
                {
                    Id = locked.Id, DueDate = locked.DueDate, Amount = locked.Amount, InvoiceId = locked.InvoiceId,
                });
            }
            else
            {
                row.DueDate = locked.DueDate;
                row.Amount = locked.Amount;
                row.InvoiceId = locked.InvoiceId;
            }
        }

        // Strip any InvoiceId that doesn't belong to this contract's own already-invoiced set.
        // Whatever the caller put in the row must never fabricate a second binding.
        foreach (var i in c.Installments.Where(i => i.InvoiceId is null
            || existing.Installments.All(e => e.Id != i.Id || e.InvoiceId is null)))
        {
            // A row keeps an InvoiceId only when an existing row with the same id was already
            // invoiced; the previous loop has already copied the stored id onto such rows, so any
            // other value from the caller is cleared.
            i.InvoiceId = null;
        }

        // Validation runs against the stored record so an unchanged archived case or inactive type
        // is still accepted.
        var errors = await ValidateAsync(c, existing, newFilePath);

        // Custom fields validate with the record itself.
        errors.AddRange(await ValidateCustomFieldsAsync(c, existing));

        if (errors.Count > 0) return OperationResult.Fail([.. errors.Distinct()]);

        // Number, renewal link, creation stamp and attachment come from the stored record; the
        // attachment is replaced only when a new path is given.
        c.Number = existing.Number;
        c.RenewedFromId = existing.RenewedFromId;
        c.File = newFilePath is null ? existing.File : await store.SaveAsync(newFilePath, "contracts", "Attachments");
        c.IsCancelled = false; // cancellation goes through its own action
        c.IsArchived = existing.IsArchived;
        c.CreatedAt = existing.CreatedAt;
        c.CreatedBy = existing.CreatedBy;
        c.UpdatedAt = DateTime.Now;
        c.UpdatedBy = session.Current?.User.Id;

        // The describer compares the stored and edited records; schedule and attachment changes
        // are appended separately with Join.
        var changes = await describer.DescribeAsync(existing, c);
        // A schedule edit is logged as a plain previous/next dump of the rows.
        if (Schedule(existing) != Schedule(c))
        {
            changes = Join(changes, text.Format("Audit_ContractScheduleChanged", Schedule(existing), Schedule(c)));
        }
        if (newFilePath is not null) changes = Join(changes, text.Get("Audit_AttachmentReplaced"));

        await contracts.UpdateAsync(c);
        await audit.LogAsync("Update", Area, text.Format("Audit_ContractUpdated", c.Number, changes), c.Id.ToString());
        return OperationResult.Ok();
    }

    /// <summary>
    /// Renders rows by due date as "date: amount" pairs, or "—" when empty; UpdateAsync compares
    /// two renderings as strings to detect any schedule change.
    /// </summary>
    private static string Schedule(Contract c) => c.Installments.Count == 0
        ? "—"
        : string.Join("، ", c.Installments.OrderBy(i => i.DueDate).Select(i => $"{i.DueDate:dd/MM/yyyy}: {Money.Format(i.Amount)}"));

    /// <summary>
    /// Join("", "x") gives "x" and Join("a", "b") gives "a · b", so the first appended item never
    /// starts with a separator.
    /// </summary>
    private static string Join(string a, string b) => string.IsNullOrEmpty(a) ? b : $"{a} · {b}";

    public async Task<OperationResult> CancelAsync(Guid id, string? reason)
    {
        // Cancelling needs the delete permission, the same as archiving and restoring.
        if (!Can("delete")) return OperationResult.Fail(text.Get("Err_Forbidden"));

        var c = await contracts.GetByIdAsync(id);
        if (c is null || await GetAsync(id) is null) return OperationResult.Fail(text.Get("Err_NotFound"));
        // The already-cancelled check runs before the reason check, so repeating a cancellation
        // succeeds even with no reason and leaves the first reason in place.
        if (c.IsCancelled) return OperationResult.Ok(); // already in that state
        if (string.IsNullOrWhiteSpace(reason))
            return OperationResult.Fail(text.Get("Err_CancelReasonRequired"));

        // The contract keeps its archive state and its invoiced rows; Build then marks uninvoiced
        // rows cancelled with nothing remaining.
        c.IsCancelled = true;
        c.CancelReason = reason.Trim();
        c.CancelledAt = DateTime.Now;
        c.UpdatedAt = DateTime.Now;
        c.UpdatedBy = session.Current?.User.Id;
        await contracts.UpdateAsync(c);
        await audit.LogAsync("Disable", Area, text.Format("Audit_ContractCancelled", c.Number, c.CancelReason), c.Id.ToString());
        return OperationResult.Ok();
    }

    public async Task<OperationResult<Invoice>> IssueInstallmentInvoiceAsync(Guid contractId, Guid installmentId)
    {
        // Issuing an invoice counts as an edit of the contract.
        if (!Can("edit")) return OperationResult<Invoice>.Fail(text.Get("Err_Forbidden"));

        var c = await contracts.GetByIdAsync(contractId);
        if (c is null || await GetAsync(contractId) is null) return OperationResult<Invoice>.Fail(text.Get("Err_NotFound"));
        if (c.IsArchived) return OperationResult<Invoice>.Fail(text.Get("Err_Archived"));
        if (c.IsCancelled) return OperationResult<Invoice>.Fail(text.Get("Err_ContractCancelled"));

        var installment = c.Installments.FirstOrDefault(i => i.Id == installmentId);
        if (installment is null) return OperationResult<Invoice>.Fail(text.Get("Err_NotFound"));
        // A row can be invoiced only once; a bound id blocks a second invoice even when that
        // invoice is not in the Issued state.
        if (installment.InvoiceId is not null) return OperationResult<Invoice>.Fail(text.Get("Err_InstallmentInvoiced"));

        // The 1-based position by due date is used in the invoice line and audit text. Example:
        // for three rows, the second-earliest gets index 2, shown with a count of 3.
        var index = c.Installments.OrderBy(i => i.DueDate).ToList().IndexOf(installment) + 1;
        var created = await invoiceService.IssueForInstallmentAsync(c.ClientId, c.CaseId, c.Id, installment.Id,
            text.Format("Invoice_InstallmentLine", index, c.Installments.Count, c.Number, c.Title),
            installment.Amount, installment.DueDate);
        // If the invoice service fails, its result is returned as is and the contract is not
        // changed.
        if (!created.Success) return created;

        // Binding the new invoice id locks the row's date and amount against later edits in
        // UpdateAsync.
        installment.InvoiceId = created.Value!.Id;
        await contracts.UpdateAsync(c);
        await audit.LogAsync("Update", Area,
            text.Format("Audit_ContractInstallmentInvoiced", c.Number, index, created.Value.Number), c.Id.ToString());
        return created;
    }

    public async Task<IReadOnlyList<string>> GetArchiveBlockersAsync(Guid id)
    {
        // Goes through GetAsync, so it needs view permission and returns no blockers for a
        // contract that is missing or hidden by case access.
        var c = await GetAsync(id);
        if (c is null) return [];
        var blockers = new List<string>();
        // Only a cancelled or expired contract can be archived, and only when its Remaining is
        // zero or less.
        if (c.Status == ContractStatus.Active) blockers.Add(text.Get("Block_ContractActive"));
        if (c.Remaining > 0) blockers.Add(text.Format("Block_ContractRemaining", Money.Format(c.Remaining)));
        return blockers;
    }

    public async Task<OperationResult> ArchiveAsync(Guid id, string? reason)
    {
        if (!Can("delete")) return OperationResult.Fail(text.Get("Err_Forbidden"));

        var c = await contracts.GetByIdAsync(id);
        if (c is null || await GetAsync(id) is null) return OperationResult.Fail(text.Get("Err_NotFound"));
        // Archiving twice succeeds without a new audit entry.
        if (c.IsArchived) return OperationResult.Ok();

        var blockers = await GetArchiveBlockersAsync(id);
        // The general blocked message comes first, followed by each specific blocker.
        if (blockers.Count > 0) return OperationResult.Fail([text.Get("Err_ArchiveBlocked"), .. blockers]);

        // The reason may be null; the audit entry then records an empty string.
        ArchiveRules.Archive(c, session.Current?.User.Id, reason);
        await contracts.UpdateAsync(c);
        await audit.LogAsync("Archive", Area, text.Format("Audit_ContractArchived", c.Number, reason ?? ""), c.Id.ToString());
        return OperationResult.Ok();
    }

    public async Task<OperationResult> RestoreAsync(Guid id)
    {
        if (!Can("delete")) return OperationResult.Fail(text.Get("Err_Forbidden"));

        var c = await contracts.GetByIdAsync(id);
        if (c is null || await GetAsync(id) is null) return OperationResult.Fail(text.Get("Err_NotFound"));
        // Restoring a contract that is not archived succeeds without changes, and restoring runs
        // no blocker checks.
        if (!c.IsArchived) return OperationResult.Ok();

        ArchiveRules.Restore(c);
        await contracts.UpdateAsync(c);
        await audit.LogAsync("RestoreArchived", Area, text.Format("Audit_ContractRestored", c.Number), c.Id.ToString());
        return OperationResult.Ok();
    }

    private static void Clean(Contract c)
    {
        // A null title becomes empty so ValidateAsync can read its length; blank fee notes become
        // null.
        c.Title = c.Title?.Trim() ?? "";
        c.FeeNotes = string.IsNullOrWhiteSpace(c.FeeNotes) ? null : c.FeeNotes.Trim();
        // A missing start date defaults to today; all dates lose their time part so comparisons
        // with DateTime.Today work by day.
        c.StartDate = c.StartDate == default ? DateTime.Today : c.StartDate.Date;
        c.EndDate = c.EndDate?.Date;
        c.TotalFees = Money.Round(c.TotalFees);
        c.Installments ??= [];
        foreach (var i in c.Installments)
        {
            // New rows get an id here, which is what lets UpdateAsync match locked rows by id on
            // later edits.
            if (i.Id == Guid.Empty) i.Id = Guid.NewGuid();
            i.DueDate = i.DueDate.Date;
            i.Amount = Money.Round(i.Amount);
        }
    }

    private async Task<List<string>> ValidateAsync(Contract c, Contract? existing, string? filePath)
    {
        var errors = new List<string>();

        // The same too-long message is reused for title and fee notes, with the limit as its
        // argument.
        if (c.Title.Length == 0) errors.Add(text.Get("Err_TitleRequired"));
        if (c.Title.Length > 300) errors.Add(text.Format("Err_NameTooLong", 300));
        if (c.FeeNotes?.Length > 4000) errors.Add(text.Format("Err_NameTooLong", 4000));
        if (c.EndDate is { } end && end < c.StartDate) errors.Add(text.Get("Err_EndBeforeStart"));
        if (c.TotalFees < 0) errors.Add(text.Get("Err_AmountNegative"));

        // An archived client only blocks new contracts; an existing contract keeps its client,
        // which UpdateAsync also pins.
        var client = await clients.GetByIdAsync(c.ClientId);
        if (client is null) errors.Add(text.Get("Err_ClientRequired"));
        else if (client.IsArchived && existing is null) errors.Add(text.Get("Err_ClientArchived"));

        if (c.TypeId is { } tid)
        {
            // An inactive contract type is refused only when it is being newly chosen; an
            // unchanged type stays valid.
            var item = await lookups.GetItemAsync("ContractTypes", tid);
            if (item is null) errors.Add(text.Get("Err_NotFound"));
            else if (!item.IsActive && existing?.TypeId != tid) errors.Add(text.Get("Err_ValueDisabled"));
        }

        if (c.CaseId is { } cid)
        {
            var cs = await cases.GetByIdAsync(cid);
            // An unknown or inaccessible case gives the same error; the case must belong to the
            // contract's client, and an archived case is accepted only if it was already linked.
            if (cs is null || !await access.CanAccessAsync(cs)) errors.Add(text.Get("Err_CaseRequired"));
            else if (cs.ClientId != c.ClientId) errors.Add(text.Get("Err_CaseClientMismatch"));
            else if (cs.IsArchived && existing?.CaseId != cid) errors.Add(text.Get("Err_CaseArchived"));
        }

        // The renewal source is checked only on create, where it must exist and share the client;
        // on update the stored link is copied back.
        if (c.RenewedFromId is { } rid && existing is null)
        {
            var source = await contracts.GetByIdAsync(rid);
            if (source is null || source.ClientId != c.ClientId) errors.Add(text.Get("Err_RenewSourceInvalid"));
        }

        if (c.Installments.Count > MaxInstallments) errors.Add(text.Format("Err_TooManyLines", MaxInstallments));
        // Every installment must have a positive amount and a due date.
        if (c.Installments.Any(i => i.Amount <= 0)) errors.Add(text.Get("Err_InstallmentAmountPositive"));
        if (c.Installments.Any(i => i.DueDate == default)) errors.Add(text.Get("Err_InstallmentDateRequired"));

        // A given attachment path must exist and stay within the fixed byte size limit; with no
        // path, no file check runs.
        if (filePath is not null && !File.Exists(filePath)) errors.Add(text.Get("Err_FileNotFound"));
        else if (filePath is not null && new FileInfo(filePath).Length > 209715200L) errors.Add(text.Get("Err_FileTooLarge"));

        return errors;
    }

    private async Task<IReadOnlyList<string>> ValidateCustomFieldsAsync(Contract c, Contract? existing)
    {
        // The definitions are fetched once and used both to filter the posted values and to
        // validate them.
        var all = await customFields.GetDefinitionsAsync("contracts", true);
        c.CustomFields ??= new Dictionary<string, string>();

        // A disabled field is not writable. Keep the value already stored
        // (if any) but never take new input for it. With no stored value, drop anything posted.
        foreach (var field in all.Where(d => !d.IsActive))
        {
            // Values are keyed by the field id as a string.
            var key = field.Id.ToString();
            // For a disabled field the stored value wins over anything posted; with no stored
            // value, or on create where existing is null, the key is removed.
            if (existing?.CustomFields.TryGetValue(key, out var stored) == true)
            {
                c.CustomFields[key] = stored;
            }
            else
            {
                c.CustomFields.Remove(key);
            }
        }

        // Drop any stray value for a field that was deleted (not just disabled). It can
        // never be shown or edited again.
        foreach (var orphan in c.CustomFields.Keys.Where(k => all.All(d => d.Id.ToString() != k)).ToList())
        {
            // Keys are copied with ToList first because removing from a dictionary while
            // enumerating its keys would throw.
            c.CustomFields.Remove(orphan);
        }

        // Only active fields are validated; values kept for disabled fields pass through
        // unchecked.
        return customFields.ValidateValues(all.Where(d => d.IsActive), c.CustomFields);
    }
}
