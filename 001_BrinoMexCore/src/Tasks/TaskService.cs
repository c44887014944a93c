/*
 * Serves office tasks through permission-checked reads and writes over repositories. Reads load
 * every task and case, build a visibility predicate from the case access policy and the current
 * staff member, then wrap each task in a TaskEntry with its final and overdue flags, attaching the
 * case only when the user may see it. Writes check the "tasks" permission, normalise input with
 * Clean, run link and custom-field validation, stamp creation or update data, persist, audit and,
 * for a newly set assignee, notify. Update, complete, archive and restore all call GetAsync first,
 * so a task the user cannot see is reported as not found.
 */
using BrinoMex.Core.Abstractions;
using BrinoMex.Core.Audit;
using BrinoMex.Core.Cases;
using BrinoMex.Core.Clients;
using BrinoMex.Core.Common;
using BrinoMex.Core.Configuration;
using BrinoMex.Core.CustomFields;
using BrinoMex.Core.Notifications;
using BrinoMex.Core.Security;
using BrinoMex.Core.Sessions;
using BrinoMex.Core.Staff;

namespace BrinoMex.Core.Tasks;

/// <summary>Office tasks (مهام مكتبية) — management of work.</summary>
public sealed class TaskService(
    IRepository<OfficeTask> tasks, IRepository<Case> cases,
    IRepository<Client> clients, IRepository<CourtSession> sessions,
    IRepository<StaffMember> staff,
    ILookupService lookups, ICaseAccessPolicy access,
    IAuthorizationService authz, IUserSession session,
    INotificationService notifications, ICustomFieldService customFields,
    AuditChangeDescriber describer, IAuditService audit, ITextProvider text)
    : ITaskService
{
    /// <summary>
    /// Area name under which every audit entry from this service is written.
    /// </summary>
    private const string Area = "Tasks";
    /// <summary>
    /// Upper bound on the trimmed title, enforced in ValidateAsync; a 301-character title fails
    /// with Err_NameTooLong.
    /// </summary>
    public const int MaxTitle = 300;

    /// <summary>
    /// All checks use the "tasks" module, so "view", "create", "edit" and "delete" are actions
    /// within it.
    /// </summary>
    private bool Can(string action) => authz.Can("tasks", action);
    /// <summary>
    /// Reads use this and throw PermissionDeniedException, while writes call Can and return a
    /// failed OperationResult instead.
    /// </summary>
    private void Require(string action)
    {
        if (!Can(action)) throw new PermissionDeniedException(text.Get("Err_Forbidden"));
    }

    /// <summary>Tasks assigned to the current staff member are always visible.
    /// Case-based tasks inherit the case's visibility; tasks with no case are
    /// visible to everyone who can view all, otherwise only to their creator.</summary>
    private async Task<Func<OfficeTask, bool>> VisibilityAsync(
        IReadOnlyDictionary<Guid, Case> allCases)
    {
        // The filter and staff id are awaited once so the returned predicate can be run over many
        // tasks without further calls.
        var caseFilter = await access.GetFilterAsync();
        var me = await access.CurrentStaffIdAsync();
        var userId = session.Current?.User.Id;

        return t =>
        {
            // Assignment wins over case rules: the assignee sees the task even when the linked
            // case would hide it.
            if (me is not null && t.AssigneeId == me) return true;
            // A case id not found in allCases makes the task invisible; it does not fall back to
            // the creator rule.
            if (t.CaseId is { } cid)
                return allCases.TryGetValue(cid, out var c) && caseFilter(c);

            // No case: limited to the creator, unless this user
            // already sees everything through their own setting.
            if (access.CanViewAll) return true;
            // With no session userId is null, so no caseless task passes for that caller.
            return userId is not null && t.CreatedBy == userId;
        };
    }

    // ---------------- reads

    public async Task<IReadOnlyList<TaskEntry>> SearchAsync(TaskQuery q)
    {
        Require("view");
        // Everything below filters in memory over the fully loaded task and case lists.
        var all = await tasks.GetAllAsync();
        var allCases = (await cases.GetAllAsync()).ToDictionary(c => c.Id);
        var visible = await VisibilityAsync(allCases);
        // Passed to Entry so a task visible only through assignment still gets a null Case when
        // its case is hidden, keeping case number and client out of the result.
        var caseFilter = await access.GetFilterAsync();
        var finals = await FinalStatusesAsync();
        var me = await access.CurrentStaffIdAsync();
        // Taken once so every entry in one result is judged overdue against the same day.
        var today = DateTime.Today;

        var search = q.Search?.Trim() ?? "";

        // Archived and invisible tasks are dropped before entries are built; the view filter runs
        // after Entry because Overdue needs its flag. Picking a StatusId also lets final tasks
        // through without IncludeFinal. A client matches directly or through a visible case. A due
        // bound drops tasks without a due date. Search covers title, description and the visible
        // case number. Sorting puts open work first, then by due date with undated tasks last,
        // then by creation time.
        return all
            .Where(t => q.IncludeArchived || !t.IsArchived)
            .Where(visible)
            .Select(t => Entry(t, finals, today, allCases, caseFilter))
            .Where(e => q.View switch
            {
                TaskView.Mine    => me is not null && e.Task.AssigneeId == me,
                TaskView.Overdue => e.IsOverdue,
                _                => true,
            })
            .Where(e => q.IncludeFinal || q.StatusId is not null || !e.IsFinal)
            .Where(e => q.StatusId   is null || e.Task.StatusId   == q.StatusId)
            .Where(e => q.PriorityId is null || e.Task.PriorityId == q.PriorityId)
            .Where(e => q.AssigneeId is null || e.Task.AssigneeId == q.AssigneeId)
            .Where(e => q.CaseId     is null || e.Task.CaseId     == q.CaseId)
            .Where(e => q.ClientId   is null || e.Task.ClientId   == q.ClientId
                                              || (e.Case is not null && e.Case.ClientId == q.ClientId))
            .Where(e => q.DueFrom is null || (e.Task.DueDate is { } d && d.Date >= q.DueFrom.Value.Date))
            .Where(e => q.DueTo   is null || (e.Task.DueDate is { } d && d.Date <= q.DueTo.Value.Date))
            .Where(e => search.Length == 0
                || e.Task.Title.Contains(search, StringComparison.OrdinalIgnoreCase)
                || (e.Task.Description?.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false)
                || (e.Case?.Number.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false))
            // open work first (overdue ones naturally on top), completed last
            .OrderBy(e => e.IsFinal)
            .ThenBy(e => e.Task.DueDate ?? DateTime.MaxValue)
            .ThenBy(e => e.Task.CreatedAt)
            .ToList();
    }

    /// <summary>
    /// For example, an open task due yesterday is overdue, one due today is not, and a final or
    /// archived task never is. The case is attached only when it exists and passes caseFilter.
    /// </summary>
    private static TaskEntry Entry(OfficeTask t, HashSet<Guid> finals, DateTime today,
        IReadOnlyDictionary<Guid, Case> allCases, Func<Case, bool> caseFilter)
    {
        var isFinal = t.StatusId is { } sid && finals.Contains(sid);
        var overdue = !isFinal && !t.IsArchived && t.DueDate is { } d && d.Date < today;
        var cs = t.CaseId is { } cid && allCases.GetValueOrDefault(cid) is { } c && caseFilter(c) ? c : null;
        return new TaskEntry(t, isFinal, overdue, cs);
    }

    /// <summary>
    /// The second argument is true, so inactive statuses are included and a task on a deactivated
    /// final status still counts as final.
    /// </summary>
    private async Task<HashSet<Guid>> FinalStatusesAsync() =>
        (await lookups.GetItemsAsync("TaskStatuses", true))
        .Where(s => s.IsFinal).Select(s => s.Id).ToHashSet();

    public async Task<TaskEntry?> GetAsync(Guid id)
    {
        Require("view");
        var t = await tasks.GetByIdAsync(id);
        if (t is null) return null;

        // Case-based tasks inherit the case's visibility rule.
        // The assignee always has access.
        var allCases = (await cases.GetAllAsync()).ToDictionary(c => c.Id);
        var visible = await VisibilityAsync(allCases);
        // A hidden task returns null just like a missing one, so callers cannot tell the two
        // apart.
        if (!visible(t))
        {
            // Only denials on a known case are audited, with its number; a hidden caseless task
            // returns null with no entry.
            if (t.CaseId is { } csid && allCases.TryGetValue(csid, out var def))
                await audit.LogAsync("AccessDenied", Area,
                    text.Format("Audit_CaseAccessDenied", def.Number), t.Id.ToString());
            return null;
        }
        return Entry(t, await FinalStatusesAsync(), DateTime.Today,
            allCases, await access.GetFilterAsync());
    }

    // ---------------- writes

    public async Task<OperationResult<OfficeTask>> CreateAsync(OfficeTask t)
    {
        if (!Can("create"))
            return OperationResult<OfficeTask>.Fail(text.Get("Err_Forbidden"));

        // Runs before defaulting and validation, so a whitespace-only title becomes empty and
        // fails Err_TitleRequired.
        Clean(t);
        // a new task without a status starts on the first non-final status
        if (t.StatusId is null)
        {
            // Only active statuses are considered; the lowest SortOrder non-final one wins, and if
            // none exists StatusId stays null and validation reports Err_TaskStatusRequired.
            var items = await lookups.GetItemsAsync("TaskStatuses", false);
            t.StatusId = items.Where(s => !s.IsFinal).OrderBy(s => s.SortOrder)
                              .FirstOrDefault()?.Id;
        }

        // With no existing task every link counts as new, so inactive lookups or staff and
        // archived cases or clients are all rejected.
        var errors = await ValidateAsync(t, null);
        errors.AddRange(await ValidateCustomFieldsAsync(t, null));
        if (errors.Count > 0) return OperationResult<OfficeTask>.Fail(errors.ToArray());

        // Identity and creation data are set only after validation and replace whatever the caller
        // sent.
        t.Id = Guid.NewGuid();
        t.CreatedAt = DateTime.Now;
        t.CreatedBy = session.Current?.User.Id;
        t.IsArchived = false;
        // A task created straight onto a final status is stamped completed now.
        t.CompletedAt = t.StatusId is { } csid
                        && (await FinalStatusesAsync()).Contains(csid)
                            ? DateTime.Now : null;
        await tasks.AddAsync(t);
        await audit.LogAsync("Create", Area,
            text.Format("Audit_TaskCreated", t.Title), t.Id.ToString());
        await NotifyAssigneeAsync(t);
        return OperationResult<OfficeTask>.Ok(t);
    }

    public async Task<OperationResult> UpdateAsync(OfficeTask t)
    {
        if (!Can("edit")) return OperationResult.Fail(text.Get("Err_Forbidden"));

        var existing = await tasks.GetByIdAsync(t.Id);
        // The raw record is kept for comparison, while GetAsync enforces visibility; GetAsync also
        // requires "view" and throws without it.
        if (existing is null || await GetAsync(t.Id) is null)
            return OperationResult.Fail(text.Get("Err_NotFound"));
        // An archived task must be restored before it can be edited.
        if (existing.IsArchived)
            return OperationResult.Fail(text.Get("Err_Archived"));

        Clean(t);

        // A linked case the user cannot see (or that no longer exists) is not
        // theirs to change — the original links are kept.
        if (existing.CaseId is { } lid
            && (await cases.GetByIdAsync(lid) is not { } rel
                || !await access.CanAccessAsync(rel)))
        {
            // Caller values are replaced so the case and session links stay unchanged;
            // ValidateAsync then sees the same CaseId and skips the access check.
            t.CaseId = existing.CaseId;
            t.SessionId = existing.SessionId;
        }

        // Passing existing lets values already stored survive even if now inactive or archived.
        var errors = await ValidateAsync(t, existing);
        errors.AddRange(await ValidateCustomFieldsAsync(t, existing));
        if (errors.Count > 0) return OperationResult.Fail(errors.ToArray());

        var finals = await FinalStatusesAsync();
        // Final to final keeps the old date (or now if none), open to final stamps now, and any
        // non-final status clears it; reopening a done task therefore clears CompletedAt.
        t.CompletedAt = t.StatusId is { } sid && finals.Contains(sid)
            ? (existing.StatusId is { } oldS && finals.Contains(oldS)
                ? existing.CompletedAt ?? DateTime.Now
                : DateTime.Now)
            : null;
        // Creation data always comes from the stored record, so an update cannot change it.
        t.CreatedAt = existing.CreatedAt;
        t.CreatedBy = existing.CreatedBy;
        t.IsArchived = existing.IsArchived;
        t.UpdatedAt = DateTime.Now;
        t.UpdatedBy = session.Current?.User.Id;

        // Described before saving so the diff compares the stored record with the incoming one.
        var changes = await describer.DescribeAsync(existing, t);
        await tasks.UpdateAsync(t);
        await audit.LogAsync("Update", Area,
            text.Format("Audit_TaskUpdated", t.Title, changes), t.Id.ToString());

        // Removing the assignee sends nothing, since NotifyAssigneeAsync returns on null.
        if (t.AssigneeId != existing.AssigneeId) await NotifyAssigneeAsync(t);
        return OperationResult.Ok();
    }

    /// <summary>One-click completion: moves the task to the lookup's
    /// final status, sets CompletedAt, and audits the status change.</summary>
    public async Task<OperationResult> CompleteAsync(Guid id)
    {
        if (!Can("edit")) return OperationResult.Fail(text.Get("Err_Forbidden"));
        var t = await tasks.GetByIdAsync(id);
        if (t is null || await GetAsync(id) is null)
            return OperationResult.Fail(text.Get("Err_NotFound"));
        if (t.IsArchived) return OperationResult.Fail(text.Get("Err_Archived"));

        var statuses = await lookups.GetItemsAsync("TaskStatuses", includeInactive: false);
        // The lowest SortOrder final status among active statuses is the completion target.
        var done = statuses.Where(s => s.IsFinal).OrderBy(s => s.SortOrder).FirstOrDefault();
        if (done is null)
            return OperationResult.Fail(text.Get("Err_NoFinalTaskStatus"));

        // The task may sit on a status that no longer exists in TaskStatuses.
        // That task is still completable — an unknown "before" status is not an error.
        if (t.StatusId == done.Id) return OperationResult.Ok();
        // Read before StatusId is overwritten so the audit can name the old status; when no item
        // comes back it shows a dash.
        var before = await lookups.GetItemAsync("TaskStatuses", t.StatusId ?? Guid.Empty);

        t.StatusId = done.Id;
        // Unlike UpdateAsync, no validation runs and CompletedAt is always set to now.
        t.CompletedAt = DateTime.Now;
        t.UpdatedAt = DateTime.Now;
        t.UpdatedBy = session.Current?.User.Id;
        await tasks.UpdateAsync(t);
        await audit.LogAsync("Update", Area,
            text.Format("Audit_TaskStatusChanged", t.Title, before?.NameAr ?? "—", done.NameAr),
            t.Id.ToString());
        return OperationResult.Ok();
    }

    public async Task<OperationResult> ArchiveAsync(Guid id, string? reason)
    {
        // Archive and restore both require the "delete" action.
        if (!Can("delete")) return OperationResult.Fail(text.Get("Err_Forbidden"));
        var t = await tasks.GetByIdAsync(id);
        if (t is null || await GetAsync(id) is null) return OperationResult.Fail(text.Get("Err_NotFound"));
        // Archiving an archived task succeeds without another audit entry.
        if (t.IsArchived) return OperationResult.Ok();
        // Receives the acting user id and reason before the record is saved.
        ArchiveRules.Archive(t, session.Current?.User.Id, reason);
        await tasks.UpdateAsync(t);
        await audit.LogAsync("Archive", Area,
            text.Format("Audit_TaskArchived", t.Title, reason ?? ""), t.Id.ToString());
        return OperationResult.Ok();
    }

    public async Task<OperationResult> RestoreAsync(Guid id)
    {
        if (!Can("delete")) return OperationResult.Fail(text.Get("Err_Forbidden"));
        var t = await tasks.GetByIdAsync(id);
        if (t is null || await GetAsync(id) is null) return OperationResult.Fail(text.Get("Err_NotFound"));
        // Restoring a task that is not archived succeeds without an audit entry.
        if (!t.IsArchived) return OperationResult.Ok();
        ArchiveRules.Restore(t);
        await tasks.UpdateAsync(t);
        await audit.LogAsync("RestoreArchived", Area,
            text.Format("Audit_TaskRestored", t.Title), t.Id.ToString());
        return OperationResult.Ok();
    }

    /// <summary>Notifies the user behind the assigned staff member. Skips the
    /// person who did the assigning.</summary>
    private async Task NotifyAssigneeAsync(OfficeTask t)
    {
        if (t.AssigneeId is not { } staffId) return;
        var userId = (await staff.GetByIdAsync(staffId))?.UserId;
        // Nothing is sent when the staff member has no user or the assigner assigned themselves.
        if (userId is null || userId == session.Current?.User.Id) return;
        // The body joins the title and due text with " — ", dropping the due part when there is no
        // date, so an undated task shows only its title.
        var due = t.DueDate is { } d ? text.Format("Notif_TaskDue", d.ToString("dd/MM/yyyy")) : "";
        await notifications.AddAsync(userId, text.Get("Notif_TaskAssignedTitle"),
            string.Join(" — ", new[] { t.Title, due }.Where(x => x.Length > 0)),
            NotificationSeverity.Info, "tasks", t.Id);
    }

    /// <summary>
    /// Mutates the task in place; a null title becomes empty and a blank description null.
    /// </summary>
    private static void Clean(OfficeTask t)
    {
        t.Title = t.Title?.Trim() ?? "";
        t.Description = string.IsNullOrWhiteSpace(t.Description) ? null : t.Description.Trim();
        // Keeps comparisons on whole days, matching the overdue and due-range checks.
        t.DueDate = t.DueDate?.Date;     // date-only, no time
    }

    /// <summary>Checks the task's fields and links; a session link sets the
    /// case, and a case link sets the client.</summary>
    private async Task<List<string>> ValidateAsync(OfficeTask t, OfficeTask? existing)
    {
        // Errors are collected rather than returned early so the caller sees every problem at
        // once.
        var errors = new List<string>();

        if (t.Title.Length == 0) errors.Add(text.Get("Err_TitleRequired"));
        if (t.Title.Length > MaxTitle) errors.Add(text.Format("Err_NameTooLong", MaxTitle));
        // The 4000-character description cap reuses the Err_NameTooLong message.
        if (t.Description?.Length > 4000) errors.Add(text.Format("Err_NameTooLong", 4000));

        // A missing item gives Err_NotFound; an inactive one is accepted only when it equals the
        // stored value.
        async Task Lookup(string list, Guid? id, Guid? current)
        {
            if (id is not { } v) return;
            var item = await lookups.GetItemAsync(list, v);
            if (item is null) errors.Add(text.Get("Err_NotFound"));
            else if (!item.IsActive && v != current) errors.Add(text.Get("Err_ValueDisabled"));
        }
        await Lookup("TaskTypes", t.TypeId, existing?.TypeId);
        await Lookup("TaskPriorities", t.PriorityId, existing?.PriorityId);
        await Lookup("TaskStatuses", t.StatusId, existing?.StatusId);
        if (t.StatusId is null) errors.Add(text.Get("Err_TaskStatusRequired"));

        if (t.AssigneeId is { } s)
        {
            // A missing staff member always fails; an inactive or archived one passes only if
            // already assigned.
            var staffMember = await staff.GetByIdAsync(s);
            // an inactive or archived assignee is only kept if already assigned
            if (staffMember is null) errors.Add(text.Get("Err_NotFound"));
            else if (!staffMember.IsActive || staffMember.IsArchived)
                if (existing?.AssigneeId != s) errors.Add(text.Format("Err_StaffInactive", staffMember.NameAr));
        }

        // a session link takes its case from the session
        if (t.SessionId is { } sesId)
            if (await sessions.GetByIdAsync(sesId) is { } se) t.CaseId = se.CaseId;
            else errors.Add(text.Get("Err_NotFound"));

        // The session step just before may have replaced CaseId with the session's case, so the
        // checks below apply to that case.
        if (t.CaseId is { } cid)
        {
            var c = await cases.GetByIdAsync(cid);
            // a newly linked case must be one the user can see;
            // an existing link is kept as-is
            if (c is null) errors.Add(text.Get("Err_CaseRequired"));
            else if (cid != existing?.CaseId && !await access.CanAccessAsync(c))
                errors.Add(text.Get("Err_CaseRequired"));
            else
            {
                // An archived case is rejected only as a new link.
                if (c.IsArchived && cid != existing?.CaseId)
                    errors.Add(text.Get("Err_CaseArchived"));
                // The client always follows the case, replacing any ClientId the caller sent.
                t.ClientId = c.ClientId;
            }
        }
        else if (t.ClientId is { } clid)
        {
            // A direct client link is checked only when no case is set.
            var cli = await clients.GetByIdAsync(clid);
            if (cli is null) errors.Add(text.Get("Err_NotFound"));
            else if (cli.IsArchived && clid != existing?.ClientId)
                errors.Add(text.Get("Err_ClientArchived"));
        }

        // Distinct keeps repeated messages, such as several Err_NotFound, to one each.
        return errors.Distinct().ToList();
    }

    private async Task<IReadOnlyList<string>> ValidateCustomFieldsAsync(OfficeTask t, OfficeTask? existing)
    {
        // Inactive definitions are loaded too, so their stored values can be restored and their
        // keys are not removed as unknown.
        var all = await customFields.GetDefinitionsAsync("tasks", true);
        t.CustomFields ??= [];

        // values of deactivated fields keep their stored value
        foreach (var d in all.Where(d => !d.IsActive))
        {
            var key = d.Id.ToString();
            // The caller cannot change an inactive field: its prior value is restored, or the key
            // dropped if it had none.
            if (existing?.CustomFields.TryGetValue(key, out var prior) == true)
                t.CustomFields[key] = prior;
            else
                t.CustomFields.Remove(key);
        }

        // Keys matching no definition are removed; ToList copies them first so the dictionary is
        // not changed while being enumerated.
        foreach (var key in t.CustomFields.Keys.Where(k => all.All(d => d.Id.ToString() != k)).ToList())
            t.CustomFields.Remove(key);

        // Only active definitions are validated against the cleaned values.
        return customFields.ValidateValues(all.Where(d => d.IsActive), t.CustomFields);
    }
}
