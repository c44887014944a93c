/*
 * Manages court sessions that belong to cases: searching them, reading one, creating, editing,
 * recording an outcome, cancelling, and building a day's roll. Each public method first checks a
 * "sessions" permission, then loads the session's case and asks the case access policy, so a
 * caller can reach a session only through a case they can see. Create and update run the same
 * steps in order: default values, Clean, ValidateAsync, then ValidateCustomFieldsAsync, so
 * validation sees trimmed text. Writes stamp the current user and time, persist through the
 * repository, then write an audit entry. GetRollAsync builds on SearchAsync, so it applies the
 * same checks.
 */
using BrinoMex.Core.Abstractions;
using BrinoMex.Core.Audit;
using BrinoMex.Core.Cases;
using BrinoMex.Core.Clients;
using BrinoMex.Core.Common;
using BrinoMex.Core.Configuration;
using BrinoMex.Core.CustomFields;
using BrinoMex.Core.Security;
using BrinoMex.Core.Staff;

namespace BrinoMex.Core.Sessions;

public sealed class SessionService : ISessionService
{
    private readonly IRepository<CourtSession> _sessions;
    private readonly IRepository<Case> _cases;
    private readonly IRepository<Client> _clients;
    private readonly IRepository<StaffMember> _staff;
    private readonly ILookupService _lookups;
    private readonly ICaseAccessPolicy _access;
    private readonly IAuthorizationService _authz;
    private readonly IUserSession _session;
    private readonly ICustomFieldService _customFields;
    private readonly AuditChangeDescriber _describer;
    private readonly IAuditService _audit;
    private readonly ITextProvider _text;

    /// <summary>
    /// Audit area name passed with every audit entry this service writes.
    /// </summary>
    private const string Area = "Sessions";

    public SessionService(
        IRepository<CourtSession> sessions,
        IRepository<Case> cases,
        IRepository<Client> clients,
        IRepository<StaffMember> staff,
        ILookupService lookups,
        ICaseAccessPolicy access,
        IAuthorizationService authz,
        IUserSession session,
        ICustomFieldService customFields,
        AuditChangeDescriber describer,
        IAuditService audit,
        ITextProvider text)
    {
        _sessions = sessions; _cases = cases; _clients = clients; _staff = staff;
        _lookups = lookups; _access = access; _authz = authz; _session = session;
        _customFields = customFields; _describer = describer; _audit = audit; _text = text;
    }

    /// <summary>
    /// All permission checks use the "sessions" resource; action names are "view", "create", "edit"
    /// and "delete".
    /// </summary>
    private bool Can(string action) => _authz.Can("sessions", action);

    /// <summary>
    /// Used by the read methods, which throw PermissionDeniedException; the write methods check Can
    /// themselves and return a failed OperationResult instead.
    /// </summary>
    private void Require(string action)
    {
        if (!Can(action))
            throw new PermissionDeniedException(_text.Get("Err_Forbidden"));
    }

    /// <summary>
    /// Loads every case and applies the access filter in memory. The result is keyed by case Id, so
    /// SearchAsync can test visibility and fetch the case with one lookup each.
    /// </summary>
    private async Task<Dictionary<Guid, Case>> AccessibleCasesAsync()
    {
        var filter = await _access.GetFilterAsync();
        var all = await _cases.GetAllAsync();
        return all.Where(filter).ToDictionary(c => c.Id);
    }

    public async Task<IReadOnlyList<SessionEntry>> SearchAsync(SessionQuery q)
    {
        Require("view");
        var visible = await AccessibleCasesAsync();
        // Captured once, so every session's StatusAt in one search is judged against the same
        // instant.
        var now = DateTime.Now;
        // Bounds cover whole days: From and To both on day D give the half-open range from D 00:00
        // up to D+1 00:00, so a session at 23:59 on D is included. A missing From or To leaves
        // that side unbounded.
        var from = q.From?.Date ?? DateTime.MinValue;
        var to = q.To?.Date.AddDays(1) ?? DateTime.MaxValue;
        var all = await _sessions.GetAllAsync();
        // Archived sessions are always excluded, and cancelled ones unless IncludeCancelled is
        // set. The visibility test comes first, so visible[s.CaseId] in the Select always finds
        // its case. Results are ordered by date and time.
        return all
            .Where(s => !s.IsArchived
                && visible.ContainsKey(s.CaseId)
                && s.Date >= from && s.Date < to
                && (q.CaseId == null || s.CaseId == q.CaseId)
                && (q.LawyerId == null || s.AttendingLawyerId == q.LawyerId)
                && (q.CourtId == null || s.CourtId == q.CourtId)
                && (q.IncludeCancelled || !s.IsCancelled)
                && (q.Status == null || s.StatusAt(now) == q.Status))
            .OrderBy(s => s.Date)
            .Select(s => new SessionEntry(s, visible[s.CaseId]))
            .ToList();
    }

    public async Task<SessionEntry?> GetAsync(Guid id)
    {
        Require("view");
        // A missing session, a missing case and a case the caller cannot access all return null,
        // so callers cannot tell not-found from denied. Only the denied case with an existing case
        // is audited.
        var s = await _sessions.GetByIdAsync(id);
        if (s == null) return null;
        var c = await _cases.GetByIdAsync(s.CaseId);
        if (c is null || !await _access.CanAccessAsync(c))
        {
            if (c != null)
                await _audit.LogAsync("AccessDenied", Area,
                    _text.Format("Audit_CaseAccessDenied", c.Number), s.Id.ToString());
            return null;
        }
        return new SessionEntry(s, c);
    }

    /// <summary>
    /// Creating is open to whoever may create sessions; editing, outcome
    /// and cancel follow edit/delete on sessions.
    /// </summary>
    public async Task<OperationResult<CourtSession>> CreateAsync(CourtSession s)
    {
        if (!Can("create"))
            return OperationResult<CourtSession>.Fail(_text.Get("Err_Forbidden"));
        var c = await _cases.GetByIdAsync(s.CaseId);
        // An inaccessible case gets the same error as a missing one.
        if (c is null || !await _access.CanAccessAsync(c))
            return OperationResult<CourtSession>.Fail(_text.Get("Err_CaseRequired"));
        if (c.IsArchived)
            return OperationResult<CourtSession>.Fail(_text.Get("Err_CaseArchived"));
        // The current stage is the default for where the session takes place.
        if (s.CourtId is null && c.CurrentStage is { } stage)
        {
            // The court is filled only when the caller gave none. The circuit is filled only if
            // also empty, so a caller's circuit is kept and may then fail the circuit-court check
            // in ValidateAsync.
            s.CourtId = stage.CourtId;
            s.CircuitId ??= stage.CircuitId;
        }
        // Runs before validation so length limits apply to trimmed text and whitespace-only text
        // becomes null.
        Clean(s);
        var errors = await ValidateAsync(s, null);
        errors.AddRange(await ValidateCustomFieldsAsync(s, null));
        // Both validators run before failing, so the caller gets every error at once.
        if (errors.Count > 0) return OperationResult<CourtSession>.Fail([.. errors]);

        // Identity, audit stamps and state are set here, overriding whatever the caller sent. A
        // new session never starts archived, cancelled or linked to a follow-up.
        s.Id = Guid.NewGuid();
        s.CreatedAt = DateTime.Now;
        s.CreatedBy = _session.Current?.User.Id;
        s.IsArchived = false;
        s.IsCancelled = false;
        s.NextSessionId = null;
        await _sessions.AddAsync(s);
        await _audit.LogAsync("Create", Area,
            _text.Format("Audit_SessionCreated", c.Number, s.Date.ToString("dd/MM/yyyy HH:mm")),
            s.Id.ToString());
        return OperationResult<CourtSession>.Ok(s);
    }

    public async Task<OperationResult> UpdateAsync(CourtSession s)
    {
        if (!Can("edit"))
            return OperationResult.Fail(_text.Get("Err_Forbidden"));
        var existing = await _sessions.GetByIdAsync(s.Id);
        if (existing == null) return OperationResult.Fail(_text.Get("Err_NotFound"));
        var c = await _cases.GetByIdAsync(existing.CaseId);
        if (c is null || !await _access.CanAccessAsync(c))
            return OperationResult.Fail(_text.Get("Err_NotFound"));
        // Cancelled and archived sessions are read-only to edits.
        if (existing.IsCancelled)
            return OperationResult.Fail(_text.Get("Err_SessionCancelled"));
        if (existing.IsArchived || c.IsArchived)
            return OperationResult.Fail(_text.Get("Err_Archived"));

        s.CaseId = existing.CaseId;
        Clean(s);
        // Passing the stored session lets unchanged references to inactive lookups, staff or
        // custom fields pass validation.
        var errors = await ValidateAsync(s, existing);
        errors.AddRange(await ValidateCustomFieldsAsync(s, existing));
        if (errors.Count > 0) return OperationResult.Fail([.. errors]);

        // The follow-up link and cancellation have their own paths; a core
        // edit never alters them.
        s.NextSessionId = existing.NextSessionId;
        // Safe to set false because a cancelled session was rejected above.
        s.IsCancelled = false;
        s.IsArchived = existing.IsArchived;
        s.CreatedAt = existing.CreatedAt;
        s.CreatedBy = existing.CreatedBy;
        s.UpdatedAt = DateTime.Now;
        s.UpdatedBy = _session.Current?.User.Id;
        // Computed before saving, comparing the stored state with the incoming one for the audit
        // text.
        var changes = await _describer.DescribeAsync(existing, s);
        await _sessions.UpdateAsync(s);
        await _audit.LogAsync("Update", Area,
            _text.Format("Audit_SessionUpdated", c.Number, changes),
            s.Id.ToString());
        return OperationResult.Ok();
    }

    /// <summary>
    /// Outcome and next date commonly arrive together ("held" →
    /// adjourned); passing a next date here registers it as a session of
    /// the same case in the same step. Asking for a next date when a
    /// follow-up already exists is refused rather than duplicating it.
    /// </summary>
    public async Task<OperationResult<CourtSession?>> RecordOutcomeAsync(
        Guid id, string outcome, DateTime? nextSessionDate)
    {
        // A follow-up date also needs create permission, because it adds a new session.
        if (!Can("edit"))
            return OperationResult<CourtSession?>.Fail(_text.Get("Err_Forbidden"));
        if (nextSessionDate != null && !Can("create"))
            return OperationResult<CourtSession?>.Fail(_text.Get("Err_Forbidden"));
        var s = await _sessions.GetByIdAsync(id);
        if (s == null) return OperationResult<CourtSession?>.Fail(_text.Get("Err_NotFound"));
        var c = await _cases.GetByIdAsync(s.CaseId);
        if (c is null || !await _access.CanAccessAsync(c))
            return OperationResult<CourtSession?>.Fail(_text.Get("Err_NotFound"));
        if (s.IsCancelled)
            return OperationResult<CourtSession?>.Fail(_text.Get("Err_SessionCancelled"));
        if (c.IsArchived)
            return OperationResult<CourtSession?>.Fail(_text.Get("Err_CaseArchived"));

        // A null outcome becomes empty and fails the required check; the 4000 limit matches
        // ValidateAsync.
        var decision = outcome?.Trim() ?? "";
        var errors = new List<string>();
        if (decision.Length == 0)
            errors.Add(_text.Get("Err_OutcomeRequired"));
        if (decision.Length > 4000)
            errors.Add(_text.Format("Err_NameTooLong", 4000));
        // The next date must be strictly later than the session's date and time; an equal value is
        // refused.
        if (nextSessionDate is { } next && next <= s.Date)
            errors.Add(_text.Get("Err_NextBeforeSession"));
        // A session links to at most one follow-up, so asking again fails instead of creating a
        // second.
        if (nextSessionDate != null && s.NextSessionId != null)
            errors.Add(_text.Get("Err_NextAlreadyCreated"));
        if (errors.Count > 0) return OperationResult<CourtSession?>.Fail([.. errors]);

        CourtSession? created = null;
        // The follow-up is built directly and does not pass through ValidateAsync or custom field
        // checks. It starts with no outcome and no custom fields.
        if (nextSessionDate is { } nextDate)
        {
            // The follow-up inherits the court, circuit and attending lawyer.
            created = new CourtSession
            {
                Id = Guid.NewGuid(),
                CaseId = s.CaseId,
                Date = nextDate,
                CourtId = s.CourtId,
                CircuitId = s.CircuitId,
                AttendingLawyerId = s.AttendingLawyerId,
                CreatedAt = DateTime.Now,
                CreatedBy = _session.Current?.User.Id,
            };
            await _sessions.AddAsync(created);
            // Links the original to its follow-up. This is saved by the UpdateAsync below, which
            // runs after the follow-up has been added.
            s.NextSessionId = created.Id;
            await _audit.LogAsync("Create", Area,
                _text.Format("Audit_SessionCreated", c.Number, nextDate.ToString("dd/MM/yyyy HH:mm")),
                created.Id.ToString());
        }

        s.Outcome = decision;
        // Without a new date the stored next date is kept, so re-recording an outcome does not
        // clear it. An existing outcome is overwritten.
        s.NextSessionDate = nextSessionDate ?? s.NextSessionDate;
        s.UpdatedAt = DateTime.Now;
        s.UpdatedBy = _session.Current?.User.Id;
        await _sessions.UpdateAsync(s);
        await _audit.LogAsync("Update", Area,
            _text.Format("Audit_SessionOutcome", c.Number, s.Date.ToString("dd/MM/yyyy"), decision),
            s.Id.ToString());
        // Returns the follow-up when one was created, otherwise null.
        return OperationResult<CourtSession?>.Ok(created);
    }

    public async Task<OperationResult> CancelAsync(Guid id, string? reason)
    {
        if (!Can("delete"))
            return OperationResult.Fail(_text.Get("Err_Forbidden"));
        var s = await _sessions.GetByIdAsync(id);
        if (s == null) return OperationResult.Fail(_text.Get("Err_NotFound"));
        var c = await _cases.GetByIdAsync(s.CaseId);
        if (c is null || !await _access.CanAccessAsync(c))
            return OperationResult.Fail(_text.Get("Err_NotFound"));
        // A session with an outcome cannot be cancelled. This is checked before the
        // already-cancelled shortcut.
        if (s.HasOutcome)
            return OperationResult.Fail(_text.Get("Err_HeldSessionLocked"));
        // Cancelling twice succeeds without a reason and without a second audit entry.
        if (s.IsCancelled) return OperationResult.Ok();
        if (string.IsNullOrWhiteSpace(reason))
            return OperationResult.Fail(_text.Get("Err_CancelReasonRequired"));

        s.IsCancelled = true;
        s.CancelReason = reason.Trim();
        s.CancelledAt = DateTime.Now;
        // The cancellation is itself a modification; stamp both fields so
        // "who last changed this" never shows a stale value.
        s.UpdatedAt = DateTime.Now;
        s.UpdatedBy = _session.Current?.User.Id;
        await _sessions.UpdateAsync(s);
        await _audit.LogAsync("Disable", Area,
            _text.Format("Audit_SessionCancelled", c.Number, s.Date.ToString("dd/MM/yyyy HH:mm"), s.CancelReason),
            s.Id.ToString());
        return OperationResult.Ok();
    }

    public async Task<IReadOnlyList<RollLine>> GetRollAsync(
        DateTime day, Guid? lawyerId, Guid? courtId)
    {
        // Uses the search for one day, so view permission, case visibility and exclusion of
        // cancelled and archived sessions all apply.
        var entries = await SearchAsync(new SessionQuery
        {
            From = day, To = day, LawyerId = lawyerId, CourtId = courtId, IncludeCancelled = false
        });
        // Every session is loaded, including ones outside the caller's filters, because the
        // previous outcome may come from any earlier date. Each roll line scans this whole list.
        var allSessions = await _sessions.GetAllAsync();
        var clients = await _clients.GetAllAsync();
        // A client missing from this map yields an empty name on the roll.
        var clientNames = clients.ToDictionary(c => c.Id, c => c.NameAr);
        // Court sort orders drive the roll order. Sessions with no court, or a court missing from
        // the list, sort last (int.MaxValue), then by time within each court.
        var courts = (await _lookups.GetItemsAsync("Courts", true))
            .ToDictionary(c => c.Id, c => c.SortOrder);
        return entries
            .OrderBy(e => e.Session.CourtId is { } cid && courts.TryGetValue(cid, out var ord)
                ? ord : int.MaxValue)
            .ThenBy(e => e.Session.Date)
            .Select(e =>
            {
                // The previous outcome is that of the most recent earlier
                // appearance of the same case that has one.
                var prev = allSessions
                    .Where(p => p.CaseId == e.Case.Id
                        && p.Date < e.Session.Date
                        && p.HasOutcome
                        && !p.IsArchived)
                    .OrderByDescending(p => p.Date)
                    .FirstOrDefault();
                // Opponent names are joined into one string with the separator shown. The
                // automated number is null when the case has no current stage.
                return new RollLine(e.Session, e.Case,
                    clientNames.GetValueOrDefault(e.Case.ClientId, ""),
                    string.Join("، ", e.Case.Opponents.Select(o => o.Name)),
                    e.Case.CurrentStage?.AutomatedNumber,
                    prev?.Outcome);
            })
            .ToList();
    }

    /// <summary>
    /// Only Outcome and Notes are normalised; other text fields pass through unchanged.
    /// </summary>
    private static void Clean(CourtSession s)
    {
        s.Outcome = Nullify(s.Outcome);
        s.Notes = Nullify(s.Notes);
    }

    /// <summary>
    /// Trims text and turns empty or whitespace-only text into null, for example "  adjourned "
    /// becomes "adjourned" and "   " becomes null.
    /// </summary>
    internal static string? Nullify(string? v) =>
        string.IsNullOrWhiteSpace(v) ? null : v.Trim();

    private async Task<List<string>> ValidateAsync(CourtSession s, CourtSession? existing)
    {
        var errors = new List<string>();
        // An unset DateTime (the default value) counts as missing.
        if (s.Date == default)
            errors.Add(_text.Get("Err_SessionDateRequired"));
        if (s.Outcome?.Length > 4000 || s.Notes?.Length > 4000)
            errors.Add(_text.Format("Err_NameTooLong", 4000));
        if (s.NextSessionDate is { } next && next <= s.Date)
            errors.Add(_text.Get("Err_NextBeforeSession"));

        // References must exist; an inactive value or lawyer is accepted
        // only when it was already set on the session.
        async Task Fk(string list, Guid? id, Guid? current)
        {
            // A null reference is optional and skipped. An inactive item is refused unless it
            // equals the stored value. For example, a court deactivated after the session was
            // created still passes on edit, but cannot be newly chosen.
            if (id is not { } v) return;
            var item = await _lookups.GetItemAsync(list, v);
            if (item == null) errors.Add(_text.Get("Err_NotFound"));
            else if (!item.IsActive && v != current)
                errors.Add(_text.Get("Err_ValueDisabled"));
        }
        await Fk("Courts", s.CourtId, existing?.CourtId);
        await Fk("Circuits", s.CircuitId, existing?.CircuitId);
        await Fk("SessionTypes", s.TypeId, existing?.TypeId);
        // A circuit must belong to the session's court. A circuit under court A with CourtId set
        // to B fails, and so does a circuit with no court chosen.
        if (s.CircuitId is { } circuitId)
        {
            var circuit = await _lookups.GetItemAsync("Circuits", circuitId);
            if (circuit?.ParentId != s.CourtId)
                errors.Add(_text.Get("Err_CircuitCourtMismatch"));
        }
        // Inactive or archived staff are refused unless they were already the attending lawyer.
        if (s.AttendingLawyerId is { } lawyerId)
        {
            var staff = await _staff.GetByIdAsync(lawyerId);
            if (staff == null) errors.Add(_text.Get("Err_NotFound"));
            else if ((!staff.IsActive || staff.IsArchived)
                && existing?.AttendingLawyerId != lawyerId)
                errors.Add(_text.Format("Err_StaffInactive", staff.NameAr));
        }

        // Distinct stops the same message, such as several not-found references, from appearing
        // more than once.
        return [.. errors.Distinct()];
    }

    private async Task<IReadOnlyList<string>> ValidateCustomFieldsAsync(
        CourtSession s, CourtSession? existing)
    {
        var all = await _customFields.GetDefinitionsAsync("sessions", true);
        // Ensures the dictionary exists before values are restored or removed.
        s.CustomFields ??= new Dictionary<string, string>();
        // Callers cannot change values of inactive fields: on edit the stored value is put back,
        // and on create the value is dropped.
        foreach (var inactive in all.Where(d => !d.IsActive))
        {
            var key = inactive.Id.ToString();
            if (existing?.CustomFields.TryGetValue(key, out var kept) == true)
                s.CustomFields[key] = kept;
            else
                s.CustomFields.Remove(key);
        }
        // Drops keys matching no definition. ToList copies the keys first, because removing from
        // the dictionary while enumerating its Keys would throw.
        foreach (var stale in s.CustomFields.Keys
            .Where(k => all.All(d => d.Id.ToString() != k)).ToList())
            s.CustomFields.Remove(stale);
        // Only active definitions are validated; inactive values were already settled above.
        return _customFields.ValidateValues(all.Where(d => d.IsActive), s.CustomFields);
    }
}
