/*
 * Posts client receipts and their invoice allocations. Each write checks the payments permission,
 * normalises the receipt with Clean, then validates the client, payment method, text limits,
 * invoice balances, receipt amount and custom fields before saving and writing an audit entry.
 * Reads pass through a visibility predicate built from the case access filter, so a receipt
 * touching any hidden invoice is never returned. Edits and cancels reuse GetAsync, so they reach
 * only receipts the user can see. Updates copy identity fields from the stored receipt and record
 * allocation changes as before/after text.
 */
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
/// The posting service — the one writer for receipts and their invoice
/// allocations.
/// </summary>
public sealed class PaymentService(
    IRepository<Receipt> receipts,
    IRepository<Invoice> invoices,
    IRepository<Case> cases,
    IRepository<BrinoMex.Core.Clients.Client> clients,
    FinanceLedger ledger,
    INumberingService numbering,
    ILookupService lookups,
    ICaseAccessPolicy access,
    IAuthorizationService authz,
    IUserSession session,
    ICustomFieldService customFields,
    AuditChangeDescriber describer,
    IAuditService audit,
    ITextProvider text) : IPaymentService
{
    /// <summary>
    /// Area name attached to every audit entry this service writes.
    /// </summary>
    private const string Area = "Payments";
    /// <summary>
    /// Every permission check goes through the "payments" resource, with one of the actions view,
    /// create, edit or delete used below.
    /// </summary>
    private bool Can(string action) => authz.Can("payments", action);

    /// <summary>
    /// Only the read methods call this, and it throws; the write methods instead return a failed
    /// OperationResult carrying the same message.
    /// </summary>
    private void Require(string action)
    {
        if (!Can(action)) throw new PermissionDeniedException(text.Get("Err_Forbidden"));
    }

    /// <summary>
    /// A receipt is hidden when any of its allocations is on an invoice whose case
    /// the current user cannot see.
    /// </summary>
    private async Task<Func<Receipt, bool>> VisibilityAsync()
    {
        // Users who can see all cases skip the repository loads entirely.
        if (access.CanViewAll) return _ => true;
        var filter = await access.GetFilterAsync();
        // Cases are loaded once into a dictionary, so each invoice costs one lookup.
        var allCases = (await cases.GetAllAsync()).ToDictionary(c => c.Id);
        // An invoice is hidden when its case is missing from the repository or rejected by the
        // filter; an invoice with no case is never hidden.
        var hidden = (await invoices.GetAllAsync())
            .Where(i => i.CaseId is { } caseId
                && (!allCases.TryGetValue(caseId, out var c) || !filter(c)))
            .Select(i => i.Id)
            .ToHashSet();
        // A receipt with no allocations always passes, because Any over an empty list is false.
        return r => !r.Allocations.Any(a => hidden.Contains(a.InvoiceId));
    }

    public async Task<IReadOnlyList<Receipt>> SearchAsync(PaymentQuery q)
    {
        Require("view");
        var visible = await VisibilityAsync();
        // Client names (NameAr) are loaded once so the text search can match on the payer's name.
        var clientNames = (await clients.GetAllAsync()).ToDictionary(c => c.Id, c => c.NameAr);
        // A null or whitespace search becomes empty, which turns the text filter off.
        var s = q.Search?.Trim() ?? "";
        // Both bounds compare on date only, so To covers its whole day: a To of the 5th at 09:00
        // still admits a receipt dated the 5th at 23:00. Missing bounds fall back to the extreme
        // dates.
        var from = q.From?.Date ?? DateTime.MinValue;
        var to = q.To?.Date ?? DateTime.MaxValue;
        // All filtering runs in memory over every receipt. Results are sorted newest date first,
        // and receipts on the same date by creation time, newest first.
        return (await receipts.GetAllAsync())
            .Where(visible)
            .Where(r => q.IncludeCancelled || !r.IsCancelled)
            .Where(r => r.Date.Date >= from && r.Date.Date <= to)
            .Where(r => q.ClientId == null || r.ClientId == q.ClientId)
            .Where(r => q.InvoiceId == null || r.Allocations.Any(a => a.InvoiceId == q.InvoiceId))
            .Where(r => s.Length == 0
                || r.Number.Contains(s, StringComparison.OrdinalIgnoreCase)
                || r.Reference?.Contains(s, StringComparison.OrdinalIgnoreCase) == true
                || clientNames.GetValueOrDefault(r.ClientId, "").Contains(s, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(r => r.Date)
            .ThenByDescending(r => r.CreatedAt)
            .ToList();
    }

    public async Task<Receipt?> GetAsync(Guid id)
    {
        Require("view");
        var r = await receipts.GetByIdAsync(id);
        // Returns null both for a missing receipt and for a hidden one, so callers cannot tell the
        // two apart.
        return r != null && (await VisibilityAsync())(r) ? r : null;
    }

    public async Task<decimal> GetClientCreditAsync(Guid clientId)
    {
        Require("view");
        // Only the view permission guards this; the figure comes from the ledger unchanged.
        return await ledger.ClientCreditAsync(clientId);
    }

    /// <summary>
    /// Records a receipt as paid against the listed invoices. The allocations
    /// are saved with the receipt in one repository write — they are one thing.
    /// Failure: auth; validation.
    /// </summary>
    public async Task<OperationResult<Receipt>> CreateAsync(Receipt r)
    {
        if (!Can("create")) return OperationResult<Receipt>.Fail(text.Get("Err_Forbidden"));
        // Clean runs before validation, so the rules see trimmed text, a date-only value, a
        // rounded amount and one merged allocation per invoice.
        Clean(r);
        var errors = await ValidateAsync(r, null);
        errors.AddRange(await ValidateCustomFieldsAsync(r, null));
        // Several checks can add the same message, for example Err_AmountPositive from more than
        // one allocation, so duplicates are removed first.
        if (errors.Count > 0) return OperationResult<Receipt>.Fail(errors.Distinct().ToArray());

        // These fields are set by the service and overwrite whatever the caller sent; a number is
        // drawn only after validation has passed.
        r.Id = Guid.NewGuid();
        r.Number = await numbering.NextAsync("receipts");
        r.IsCancelled = false;
        r.IsArchived = false;
        r.CreatedAt = DateTime.Now;
        r.CreatedBy = session.Current?.User.Id;
        // The allocations travel inside the receipt, so this single add stores both.
        await receipts.AddAsync(r);

        await audit.LogAsync("Create", Area,
            text.Format("Audit_ReceiptCreated", r.Number, Money.Format(r.Amount),
                await AllocationTextAsync(r)),
            entityId: r.Id.ToString());
        return OperationResult<Receipt>.Ok(r);
    }

    /// <summary>
    /// Edits a live receipt's data: date, reference, bank, notes, amount and the
    /// way the amount is split across invoices. A cancelled receipt cannot be edited.
    /// Failure: auth; missing or cancelled receipt; list-value or
    /// custom-field validation.
    /// </summary>
    public async Task<OperationResult> UpdateAsync(Receipt r)
    {
        if (!Can("edit")) return OperationResult.Fail(text.Get("Err_Forbidden"));
        // existing is the raw stored copy. GetAsync loads it again to apply the visibility rule,
        // so a hidden receipt reports not found rather than forbidden.
        var existing = await receipts.GetByIdAsync(r.Id);
        if (existing == null || await GetAsync(r.Id) == null)
            return OperationResult.Fail(text.Get("Err_NotFound"));
        if (existing.IsCancelled) return OperationResult.Fail(text.Get("Err_ReceiptCancelled"));

        Clean(r);
        // This is set before validation, so the client and invoice-ownership checks run against
        // the stored payer, not one sent by the caller.
        r.ClientId = existing.ClientId; // The payer is the one the money came from; fixed at creation.
        // Passing existing relaxes two rules: an archived client and an inactive payment method
        // are accepted when the stored receipt already has them.
        var errors = await ValidateAsync(r, existing);
        errors.AddRange(await ValidateCustomFieldsAsync(r, existing));
        if (errors.Count > 0) return OperationResult.Fail(errors.Distinct().ToArray());

        r.Number = existing.Number; // Sequential; cannot go missing.
        r.IsCancelled = false; // Cancelling goes through Cancel, which records why.
        r.IsArchived = existing.IsArchived;
        r.CreatedAt = existing.CreatedAt;
        r.CreatedBy = existing.CreatedBy;
        r.UpdatedAt = DateTime.Now;
        r.UpdatedBy = session.Current?.User.Id;
        // The describer compares the stored and new receipts before the save. Allocations are
        // compared separately as text and appended after a middle dot; for example "A: 10.000"
        // becoming "A: 15.000" adds one detail.
        var changes = await describer.DescribeAsync(existing, r);
        var before = await AllocationTextAsync(existing);
        var after = await AllocationTextAsync(r);
        if (before != after)
        {
            var detail = text.Format("Audit_ReceiptAllocationChanged", before, after);
            changes = string.IsNullOrEmpty(changes) ? detail : changes + " · " + detail;
        }
        await receipts.UpdateAsync(r);
        await audit.LogAsync("Update", Area,
            text.Format("Audit_ReceiptUpdated", r.Number, changes), entityId: r.Id.ToString());
        return OperationResult.Ok();
    }

    /// <summary>
    /// Cancels a receipt. It happened, so it stays visible, with the reason.
    /// Failure: auth; missing; blank reason.
    /// </summary>
    public async Task<OperationResult> CancelAsync(Guid id, string? reason)
    {
        if (!Can("delete")) return OperationResult.Fail(text.Get("Err_Forbidden"));
        var r = await receipts.GetByIdAsync(id);
        // Uses the same not-found rule as UpdateAsync: a hidden receipt is indistinguishable from
        // a missing one.
        if (r == null || await GetAsync(id) == null) return OperationResult.Fail(text.Get("Err_NotFound"));
        // Cancelling twice succeeds without touching the record or writing another audit entry.
        // This check comes before the reason check, so a blank reason is accepted for a receipt
        // that is already cancelled.
        if (r.IsCancelled) return OperationResult.Ok();
        if (string.IsNullOrWhiteSpace(reason))
            return OperationResult.Fail(text.Get("Err_CancelReasonRequired"));
        // Only the cancel fields and stamps change; the amount and allocations stay as they were.
        r.IsCancelled = true;
        r.CancelReason = reason.Trim();
        r.CancelledAt = DateTime.Now;
        r.UpdatedAt = DateTime.Now;
        r.UpdatedBy = session.Current?.User.Id;
        await receipts.UpdateAsync(r);
        await audit.LogAsync("Disable", Area,
            text.Format("Audit_ReceiptCancelled", r.Number, Money.Format(r.Amount), r.CancelReason),
            entityId: r.Id.ToString());
        return OperationResult.Ok();
    }

    private async Task<string> AllocationTextAsync(Receipt r)
    {
        // An unallocated receipt gets a fixed label so the before/after comparison in UpdateAsync
        // still has text to compare.
        if (r.Allocations.Count == 0) return text.Get("Audit_ReceiptUnallocated");
        var all = await invoices.GetAllAsync();
        // Invoice numbers are looked up by id; an invoice that is no longer stored is shown as
        // "?".
        var numbers = all.ToDictionary(i => i.Id, i => i.Number);
        return string.Join("، ", r.Allocations.Select(a =>
            numbers.GetValueOrDefault(a.InvoiceId, "?") + ": " + Money.Format(a.Amount)));
    }

    /// <summary>
    /// Trims the free-text fields, drops blank or zero allocations, and combines
    /// allocations that name the same invoice — one invoice, one line.
    /// </summary>
    private static void Clean(Receipt r)
    {
        r.Reference = Nz(r.Reference);
        r.Bank = Nz(r.Bank);
        r.Notes = Nz(r.Notes);
        // A missing date becomes today, and any time of day is dropped.
        r.Date = r.Date == default ? DateTime.Today : r.Date.Date;
        r.Amount = Money.Round(r.Amount);
        // Zero lines are dropped before grouping. Lines of 40 and 25.0004 for one invoice become a
        // single 65.000 line. Lines of 30 and -30 merge into a 0 line that stays, and
        // ValidateAsync then rejects it as not positive.
        r.Allocations = (r.Allocations ?? [])
            .Where(a => a.Amount != 0)
            .GroupBy(a => a.InvoiceId)
            .Select(g => new ReceiptAllocation { InvoiceId = g.Key, Amount = Money.Round(g.Sum(a => a.Amount)) })
            .ToList();
    }

    // ===================================================================
    //  Validation
    // ===================================================================

    private async Task<List<string>> ValidateAsync(Receipt r, Receipt? existing)
    {
        // Every failure is collected rather than stopping at the first, so the caller sees all
        // problems at once.
        var errors = new List<string>();
        var client = await clients.GetByIdAsync(r.ClientId);
        if (client == null) errors.Add(text.Get("Err_ClientRequired"));
        else if (client.IsArchived && existing == null)
            // Existing receipts keep their client; closing the file stops new ones.
            errors.Add(text.Get("Err_ClientArchived"));
        // Amount is already rounded by Clean, so 0.0004 becomes zero and fails here.
        if (r.Amount <= 0) errors.Add(text.Get("Err_AmountPositive"));
        if (r.Date.Date > DateTime.Today) errors.Add(text.Get("Err_DateFuture"));
        if (r.MethodId == null) errors.Add(text.Get("Err_PaymentMethodRequired"));
        else
        {
            var method = await lookups.GetItemAsync("PaymentMethods", r.MethodId.Value);
            // An inactive method is refused only when it differs from the one already stored, so
            // an old receipt can be edited without changing its method.
            if (method == null) errors.Add(text.Get("Err_NotFound"));
            else if (!method.IsActive && existing?.MethodId != r.MethodId)
                errors.Add(text.Get("Err_ValueDisabled"));
        }

        // Reference and Bank share one message with a limit of 100; Notes allow 4000.
        if (r.Reference?.Length > 100 || r.Bank?.Length > 100)
            errors.Add(text.Format("Err_NameTooLong", 100));
        if (r.Notes?.Length > 4000) errors.Add(text.Format("Err_NameTooLong", 4000));

        // What this receipt could be allocated to, given everything else recorded.
        // When editing, it does not compete with itself for the same invoice.
        var remaining = await ledger.RemainingByInvoiceAsync(existing?.Id);
        // The same access filter that drives visibility decides whether an allocation's case may
        // be used.
        var filter = await access.GetFilterAsync();
        // Clean has already merged allocations, so each invoice is checked once against its
        // remaining amount.
        foreach (var a in r.Allocations)
        {
            var inv = await invoices.GetByIdAsync(a.InvoiceId);
            if (inv == null || inv.State != InvoiceState.Issued || inv.ClientId != r.ClientId)
            {
                // One message for all of these: which condition failed is not useful
                // to whoever is shown it, and saying so would leak what they cannot see.
                errors.Add(text.Get("Err_AllocationInvoiceInvalid"));
                continue;
            }
            // An invoice whose case is missing or hidden from the user fails with the same message
            // as an invalid invoice.
            if (inv.CaseId is { } axis
                && (await cases.GetByIdAsync(axis) is not { } clientCase || !filter(clientCase)))
            {
                errors.Add(text.Get("Err_AllocationInvoiceInvalid"));
                continue;
            }
            // An invoice absent from the remaining map counts as 0 remaining, so any positive
            // amount on it fails. For example, 100.000 remaining and an allocation of 120.000
            // reports the invoice number and 100.000.
            if (a.Amount <= 0) errors.Add(text.Get("Err_AmountPositive"));
            else if (a.Amount > remaining.GetValueOrDefault(inv.Id))
                errors.Add(text.Format("Err_AllocationExceedsRemaining",
                    inv.Number, Money.Format(remaining.GetValueOrDefault(inv.Id))));
        }
        // A receipt may be only partly allocated: an Amount of 500.000 with Allocated 300.000
        // passes, but Allocated 600.000 fails.
        if (r.Allocated > r.Amount)
            errors.Add(text.Format("Err_AllocationExceedsReceipt", Money.Format(r.Allocated), Money.Format(r.Amount)));
        return errors;
    }

    private async Task<IReadOnlyList<string>> ValidateCustomFieldsAsync(Receipt r, Receipt? existing)
    {
        // The list includes retired definitions, which are handled separately from active ones
        // below.
        var all = await customFields.GetDefinitionsAsync("payments", true);
        // A null dictionary from the caller is replaced so the edits below can run.
        r.CustomFields ??= new();
        // A retired field keeps its stored values and receives no fresh input.
        foreach (var d in all.Where(d => !d.IsActive))
        {
            var id = d.Id.ToString();
            // On create, existing is null, so any input for a retired field is removed.
            if (existing?.CustomFields.TryGetValue(id, out var old) == true) r.CustomFields[id] = old;
            else r.CustomFields.Remove(id);
        }
        // Drop values that have no field behind them (the field was deleted).
        foreach (var key in r.CustomFields.Keys.Where(k => all.All(d => d.Id.ToString() != k)).ToList())
            r.CustomFields.Remove(key);
        // Only active definitions are validated, so values kept for retired fields are not checked
        // again.
        return customFields.ValidateValues(all.Where(d => d.IsActive), r.CustomFields);
    }

    /// <summary>Blank text becomes null; anything else is trimmed.</summary>
    internal static string? Nz(string? v) => string.IsNullOrWhiteSpace(v) ? null : v.Trim();
}
