/*
 * Handles every read and write on court cases. Each call is gated by the "cases" permission check
 * and a per-case access policy, and cases are loaded and saved through the case repository. Writes
 * follow one order: check permission, load and access-check the stored case, refuse archived
 * cases, normalise input with Clean or CleanStage, gather all validation errors into one failed
 * result, copy back fields the caller may not set, save, then write an audit entry. Inactive
 * lookup values, staff and custom fields are still accepted when the stored case already holds
 * them. Status changes only through ChangeStatusAsync, which appends to the status history, and
 * stages change only through SaveStageAsync.
 */
using BrinoMex.Core.Abstractions;
using BrinoMex.Core.Audit;
using BrinoMex.Core.Clients;
using BrinoMex.Core.Common;
using BrinoMex.Core.Configuration;
using BrinoMex.Core.CustomFields;
using BrinoMex.Core.Security;
using BrinoMex.Core.Staff;


namespace BrinoMex.Core.Cases
{
    public sealed class CaseService : ICaseService
    {
        private readonly IRepository<Case> _cases;
        private readonly IRepository<Client> _clients;
        private readonly IRepository<StaffMember> _staff;
        private readonly ILookupService _lookups;
        private readonly INumberingService _numbering;
        private readonly ICaseAccessPolicy _access;
        private readonly IAuthorizationService _authz;
        private readonly IUserSession _session;
        private readonly ICustomFieldService _customFields;
        /// <summary>
        /// Every rule here is passed to ArchiveRules.CollectAsync, and any returned reason stops
        /// ArchiveAsync.
        /// </summary>
        private readonly IEnumerable<IArchiveRule<Case>> _archiveRules;
        /// <summary>
        /// Produces the change text between the stored and incoming case for the update audit
        /// entry; team and opponent changes are appended to it separately in UpdateAsync.
        /// </summary>
        private readonly AuditChangeDescriber _describer;
        private readonly IAuditService _audit;
        private readonly ITextProvider _text;

        /// <summary>
        /// Area name written on every audit entry this service logs.
        /// </summary>
        private const string Area = "Cases";
        /// <summary>الحقول المفتوحة ذات الكتل الطويلة (ملخص الحكم).</summary>
        public const int MaxText = 4000;

        /// <summary>
        /// Only stores its dependencies; nothing is loaded until a method runs.
        /// </summary>
        public CaseService(IRepository<Case> cases, IRepository<Client> clients,
                            IRepository<StaffMember> staff, ILookupService lookups,
                            INumberingService numbering, ICaseAccessPolicy access,
                            IAuthorizationService authz, IUserSession session,
                            ICustomFieldService customFields,
                            IEnumerable<IArchiveRule<Case>> archiveRules,
                            AuditChangeDescriber describer, IAuditService audit, ITextProvider text)
        {
            _cases = cases; _clients = clients; _staff = staff; _lookups = lookups;
            _numbering = numbering; _access = access; _authz = authz; _session = session;
            _customFields = customFields; _archiveRules = archiveRules;
            _describer = describer; _audit = audit; _text = text;
        }

        /// <summary>
        /// Write methods use this to return a failed result instead of throwing.
        /// </summary>
        private bool Can(string action) => _authz.Can("cases", action);
        /// <summary>
        /// Read methods (SearchAsync, GetAsync) use this, so a missing "view" permission surfaces
        /// as a PermissionDeniedException.
        /// </summary>
        private void Require(string action)
        {
            if (!Can(action)) throw new PermissionDeniedException(_text.Get("Err_Forbidden"));
        }

        /// <summary>
        /// Loads all cases, and all clients when there is search text, then filters in memory. A
        /// null query field applies no filter, and all given filters must hold together.
        /// </summary>
        public async Task<IReadOnlyList<Case>> SearchAsync(CaseQuery q)
        {
            Require("view");
            // The access filter runs before the query filters, so results only include cases the
            // policy accepts.
            var filter = await _access.GetFilterAsync();
            var statuses = await _lookups.GetItemsAsync("CaseStatuses", true);
            // Set of final status IDs used by the Open filter below.
            var finals = statuses.Where(a => a.IsFinal).Select(d => d.Id).ToHashSet();
            // A null or whitespace-only search becomes empty, which turns off both the client
            // lookup and the text filter.
            var s = q.Search?.Trim() ?? "";
            // أسماء الموكّلين لا توجد حيث تُبحث القضايا، فتُجمع هناك أولًا.
            HashSet<Guid>? matchingClients = null;
            // Client matching is case-insensitive on either name or the number, e.g. searching
            // "ahm" matches a client named "Ahmed".
            if (s.Length > 0)
            {
                var all = await _clients.GetAllAsync();
                matchingClients = all
                    .Where(c => c.NameAr.Contains(s, StringComparison.OrdinalIgnoreCase)
                             || c.NameEn.Contains(s, StringComparison.OrdinalIgnoreCase)
                             || c.Number.Contains(s, StringComparison.OrdinalIgnoreCase))
                    .Select(c => c.Id).ToHashSet();
            }
            // Open = true keeps cases whose status is not final, false keeps final ones, null
            // keeps both. matchingClients is null only when s is empty, and then the first text
            // condition already holds, so the null-forgiving access is never evaluated. Results
            // are ordered by newest open date, then newest creation.
            var items = (await _cases.GetAllAsync())
                .Where(filter)
                .Where(c => q.IncludeArchived || !c.IsArchived)
                .Where(c => q.StatusId == null || c.StatusId == q.StatusId)
                .Where(c => q.TypeId == null || c.TypeId == q.TypeId)
                .Where(c => q.ClientId == null || c.ClientId == q.ClientId)
                .Where(c => q.LawyerId == null || c.IsAssignedTo(q.LawyerId.Value))
                // المحكمة محفوظة لكل مرحلة لا على القضية كلها.
                .Where(c => q.CourtId == null || c.Stages.Any(st => st.CourtId == q.CourtId))
                .Where(c => q.Open == null
                            || (q.Open.Value ? !finals.Contains(c.StatusId ?? Guid.Empty)
                                              : finals.Contains(c.StatusId ?? Guid.Empty)))
                .Where(c => s.Length == 0
                            || c.Number.Contains(s, StringComparison.OrdinalIgnoreCase)
                            || c.Subject.Contains(s, StringComparison.OrdinalIgnoreCase)
                            || c.Stages.Any(st => st.AutomatedNumber?.Contains(s,
                                    StringComparison.OrdinalIgnoreCase) == true)
                            || c.Opponents.Any(o => o.Name.Contains(s, StringComparison.OrdinalIgnoreCase))
                            || matchingClients!.Contains(c.ClientId))
                .OrderByDescending(c => c.OpenDate).ThenByDescending(c => c.CreatedAt)
                .ToList();
            return items;
        }

        /// <summary>
        /// A missing case and a refused one both return null; only the refusal is audited.
        /// </summary>
        public async Task<Case?> GetAsync(Guid id)
        {
            Require("view");
            var c = await _cases.GetByIdAsync(id);
            if (c is null) return null;
            if (!await _access.CanAccessAsync(c))
            {
                await _audit.LogAsync("AccessDenied", Area,
                    _text.Format("Audit_CaseAccessDenied", c.Number), c.Id.ToString());
                return null;
            }
            return c;
        }

        /// <summary>
        /// A status that does not resolve in the lookup also counts as open, since only a found
        /// item with IsFinal true returns false.
        /// </summary>
        public async Task<bool> IsOpenAsync(Case c)
        {
            if (c.StatusId is not { } id) return true;   // لا حالة بعد = لم تُغلق
            var item = await _lookups.GetItemAsync("CaseStatuses", id);
            return item?.IsFinal != true;
        }

        /// <summary>
        /// Lists accessible, non-archived cases, but always keeps the case with currentId even if
        /// it is archived or outside the filter, so an existing selection stays listed.
        /// </summary>
        public async Task<IReadOnlyList<CaseOption>> GetOptionsAsync(Guid? currentId = null)
        {
            var filter = await _access.GetFilterAsync();
            return (await _cases.GetAllAsync())
                .Where(c => (filter(c) && !c.IsArchived) || c.Id == currentId)
                .OrderByDescending(c => c.OpenDate)
                .Select(c => new CaseOption(c.Id, c.Number, c.Subject)).ToList();
        }

        /// <summary>
        /// Unlike UpdateAsync, this validates the status and every submitted stage. With no stored
        /// case, each lookup and staff member must be active.
        /// </summary>
        public async Task<OperationResult<Case>> CreateAsync(Case c)
        {
            if (!Can("create")) return OperationResult<Case>.Fail(_text.Get("Err_Forbidden"));
            Clean(c);
            var errors = await ValidateAsync(c, existing: null);
            if (c.StatusId is null)
                errors.Add(_text.Format("Err_ParentRequired",
                    LookupCatalog.Get("CaseStatuses").DisplayName(_text.IsArabic)));
            else if ((await _lookups.GetItemAsync("CaseStatuses", c.StatusId.Value))?.IsActive != true)
                errors.Add(_text.Get("Err_ValueDisabled"));
            errors.AddRange(await ValidateStagesAsync(c.Stages));
            errors.AddRange(await ValidateCustomFieldsAsync(c, null));
            // All errors from the four checks are returned together.
            if (errors.Count > 0) return OperationResult<Case>.Fail(errors.ToArray());

            // Server-set fields overwrite anything the caller sent, and the number is only
            // requested after validation passes.
            c.Id = Guid.NewGuid();
            c.Number = await _numbering.NextAsync("cases");
            c.CreatedAt = DateTime.Now;
            c.CreatedBy = _session.Current?.User.Id;
            c.IsArchived = false;
            // History starts with one entry that leaves FromStatusId unset and records the initial
            // status.
            c.StatusHistory = [new CaseStatusChange
            {
                ToStatusId = c.StatusId, UserId = _session.Current?.User.Id,
                Username = _session.Current?.User.Username ?? ""
            }];
            await _cases.AddAsync(c);
            await _audit.LogAsync("Create", Area,
                _text.Format("Audit_CaseCreated", c.Number, c.Subject), c.Id.ToString());
            return OperationResult<Case>.Ok(c);
        }

        /// <summary>
        /// A missing case and an inaccessible one both give Err_NotFound. Archived cases cannot be
        /// edited until restored.
        /// </summary>
        public async Task<OperationResult> UpdateAsync(Case c)
        {
            if (!Can("edit")) return OperationResult.Fail(_text.Get("Err_Forbidden"));
            var existing = await _cases.GetByIdAsync(c.Id);
            if (existing is null || !await _access.CanAccessAsync(existing))
                return OperationResult.Fail(_text.Get("Err_NotFound"));
            if (existing.IsArchived) return OperationResult.Fail(_text.Get("Err_Archived"));

            Clean(c);
            var errors = await ValidateAsync(c, existing);
            errors.AddRange(await ValidateCustomFieldsAsync(c, existing));
            if (errors.Count > 0) return OperationResult.Fail(errors.ToArray());

            // الرقم يُصدره الترقيم مرة واحدة، والحالة تُغيَّر عبر السجل لا هنا.
            c.Number = existing.Number;
            c.StatusId = existing.StatusId;
            c.IsArchived = existing.IsArchived;
            // المراحل لصفحتها الخاصة، فلا تُدار من نموذج بيانات القضية.
            c.Stages = existing.Stages;
            // History, creation stamp and stages come from the stored case, so values posted from
            // the form cannot replace them.
            c.StatusHistory = existing.StatusHistory;
            c.CreatedAt = existing.CreatedAt;
            c.CreatedBy = existing.CreatedBy;
            c.UpdatedAt = DateTime.Now;
            c.UpdatedBy = _session.Current?.User.Id;

            // The describer runs after the protected fields are copied back, so status and stages
            // never show as changes. Team lists are compared after sorting, so [B, A] against [A,
            // B] is no change. Opponents are compared position by position, so swapping two is
            // reported.
            var changes = await _describer.DescribeAsync(existing, c);
            // الفريق مرتبط بالقضية مباشرة لا بالخصائص الموصوفة، فيُسجَّل هنا.
            if (!existing.TeamIds.OrderBy(x => x).SequenceEqual(c.TeamIds.OrderBy(x => x)))
                changes = Join(changes, _text.Get("Audit_CaseTeamChanged"));
            // الخصوم قائمة مفتوحة لا حقل واحد من الحقول الموصوفة.
            if (!SameParties(existing.Opponents, c.Opponents))
                changes = Join(changes, _text.Get("Audit_CaseOpponentsChanged"));
            // The change text may be empty when nothing differed; the save and audit entry happen
            // anyway.
            await _cases.UpdateAsync(c);
            await _audit.LogAsync("Update", Area,
                _text.Format("Audit_CaseUpdated", c.Number, changes), c.Id.ToString());
            return OperationResult.Ok();
        }

        /// <summary>
        /// Requesting the current status succeeds without adding history or an audit entry.
        /// </summary>
        public async Task<OperationResult> ChangeStatusAsync(Guid caseId, Guid statusId, string? note)
        {
            if (!Can("edit")) return OperationResult.Fail(_text.Get("Err_Forbidden"));
            var c = await _cases.GetByIdAsync(caseId);
            if (c is null || !await _access.CanAccessAsync(c))
                return OperationResult.Fail(_text.Get("Err_NotFound"));
            if (c.IsArchived) return OperationResult.Fail(_text.Get("Err_Archived"));
            if (c.StatusId == statusId) return OperationResult.Ok();

            // The target status must exist and be active; there is no allowance for an unchanged
            // inactive value, because an unchanged value already returned above.
            var status = await _lookups.GetItemAsync("CaseStatuses", statusId);
            if (status is null) return OperationResult.Fail(_text.Get("Err_NotFound"));
            if (!status.IsActive) return OperationResult.Fail(_text.Get("Err_ValueDisabled"));
            // The limit applies to the untrimmed note, so surrounding whitespace counts towards
            // MaxText.
            if (note?.Length > MaxText)
                return OperationResult.Fail(_text.Format("Err_NameTooLong", MaxText));

            // The old name is read before StatusId is overwritten; no status, or one that no
            // longer resolves, is logged as "—".
            string? old = c.StatusId is { } o
                ? (await _lookups.GetItemAsync("CaseStatuses", o))?.NameAr : null;
            // A whitespace-only note is stored as null and logged as empty text.
            c.StatusHistory.Add(new CaseStatusChange
            {
                FromStatusId = c.StatusId, ToStatusId = statusId,
                Note = string.IsNullOrWhiteSpace(note) ? null : note.Trim(),
                UserId = _session.Current?.User.Id, Username = _session.Current?.User.Username ?? ""
            });
            c.StatusId = statusId;
            c.UpdatedAt = DateTime.Now; c.UpdatedBy = _session.Current?.User.Id;
            await _cases.UpdateAsync(c);
            await _audit.LogAsync("Update", Area,
                _text.Format("Audit_CaseStatusChanged", c.Number, old ?? "—",
                    status.NameAr, note?.Trim() ?? ""), c.Id.ToString());
            return OperationResult.Ok();
        }

        /// <summary>حفظ مرحلة درجة: الجديدة تُضاف في آخر الترتيب، والقائمة
        /// تُخزَّن بترتيب وصفها كما أدخلته.</summary>
        public async Task<OperationResult> SaveStageAsync(Guid caseId, CaseStage stage)
        {
            // A stage whose Id matches one on the case replaces it at the same position and keeps
            // its CreatedAt; any other Id is appended. Archived cases reject stage changes.
            if (!Can("edit")) return OperationResult.Fail(_text.Get("Err_Forbidden"));
            var c = await _cases.GetByIdAsync(caseId);
            if (c is null || !await _access.CanAccessAsync(c))
                return OperationResult.Fail(_text.Get("Err_NotFound"));
            if (c.IsArchived) return OperationResult.Fail(_text.Get("Err_Archived"));
            CleanStage(stage);
            var existing = c.Stages.FirstOrDefault(s => s.Id == stage.Id);
            // Passing the stored stage lets an inactive degree, court or circuit stay when it is
            // unchanged.
            var errors = await ValidateStagesAsync([stage], existing);
            if (errors.Count > 0) return OperationResult.Fail(errors.ToArray());

            // The degree name is resolved only for the audit text.
            string? degree = stage.DegreeId is { } di
                ? (await _lookups.GetItemAsync("LitigationDegrees", di))?.NameAr : null;
            if (existing is null) { stage.CreatedAt = DateTime.Now; c.Stages.Add(stage); }
            else { stage.CreatedAt = existing.CreatedAt; c.Stages[c.Stages.IndexOf(existing)] = stage; }
            c.UpdatedAt = DateTime.Now; c.UpdatedBy = _session.Current?.User.Id;
            await _cases.UpdateAsync(c);
            await _audit.LogAsync(existing is null ? "Create" : "Update", Area,
                _text.Format(existing is null ? "Audit_CaseStageAdded" : "Audit_CaseStageUpdated",
                    c.Number, degree ?? "—", stage.AutomatedNumber ?? "—"), c.Id.ToString());
            return OperationResult.Ok();
        }

        /// <summary>
        /// Returns an empty list for an unknown id; otherwise the same blocking reasons
        /// ArchiveAsync checks.
        /// </summary>
        public async Task<IReadOnlyList<string>> GetArchiveBlockersAsync(Guid id)
        {
            var c = await _cases.GetByIdAsync(id);
            return c is null ? [] : await ArchiveRules.CollectAsync(_archiveRules, c);
        }

        /// <summary>
        /// Requires the "delete" permission. An already archived case returns success without
        /// changes or an audit entry.
        /// </summary>
        public async Task<OperationResult> ArchiveAsync(Guid id, string? reason)
        {
            if (!Can("delete")) return OperationResult.Fail(_text.Get("Err_Forbidden"));
            var c = await _cases.GetByIdAsync(id);
            if (c is null || !await _access.CanAccessAsync(c))
                return OperationResult.Fail(_text.Get("Err_NotFound"));
            if (c.IsArchived) return OperationResult.Ok();

            var blockers = await ArchiveRules.CollectAsync(_archiveRules, c);
            // The failure lists Err_ArchiveBlocked first, then each reason from the rules.
            if (blockers.Count > 0)
                return OperationResult.Fail([_text.Get("Err_ArchiveBlocked"), .. blockers]);

            // A null reason is passed on as null and logged as empty text.
            ArchiveRules.Archive(c, _session.Current?.User.Id, reason);
            await _cases.UpdateAsync(c);
            await _audit.LogAsync("Archive", Area,
                _text.Format("Audit_CaseArchived", c.Number, reason ?? ""), c.Id.ToString());
            return OperationResult.Ok();
        }

        /// <summary>
        /// A case that is not archived returns success with no audit entry; archive rules are not
        /// consulted on restore.
        /// </summary>
        public async Task<OperationResult> RestoreAsync(Guid id)
        {
            if (!Can("delete")) return OperationResult.Fail(_text.Get("Err_Forbidden"));
            var c = await _cases.GetByIdAsync(id);
            if (c is null || !await _access.CanAccessAsync(c))
                return OperationResult.Fail(_text.Get("Err_NotFound"));
            if (!c.IsArchived) return OperationResult.Ok();
            ArchiveRules.Restore(c);
            await _cases.UpdateAsync(c);
            await _audit.LogAsync("RestoreArchived", Area,
                _text.Format("Audit_CaseRestored", c.Number), c.Id.ToString());
            return OperationResult.Ok();
        }

        /// <summary>
        /// Changes the incoming case in place, so validation sees trimmed text and date-only
        /// values. Team IDs lose duplicates and the responsible lawyer, e.g. team [A, A, B] with
        /// responsible B becomes [A]. Opponents with blank names are dropped rather than reported.
        /// </summary>
        private static void Clean(Case c)
        {
            c.Subject = c.Subject?.Trim() ?? "";
            c.Notes = Opt(c.Notes);
            c.OpenDate = c.OpenDate.Date;
            c.CloseDate = c.CloseDate?.Date;
            c.TeamIds = (c.TeamIds ?? []).Distinct()
                .Where(t => t != c.ResponsibleLawyerId).ToList();
            c.Opponents = (c.Opponents ?? []).Where(o => !string.IsNullOrWhiteSpace(o.Name)).ToList();
            foreach (var o in c.Opponents)
            {
                o.Name = o.Name.Trim();
                o.Lawyer = Opt(o.Lawyer); o.Notes = Opt(o.Notes);
            }
            // A null stage list becomes empty; UpdateAsync later replaces it with the stored
            // stages anyway.
            c.Stages ??= [];
            foreach (var s in c.Stages) CleanStage(s);
        }

        /// <summary>
        /// Blank text fields become null and both dates lose their time part, in place.
        /// </summary>
        private static void CleanStage(CaseStage s)
        {
            s.AutomatedNumber = string.IsNullOrWhiteSpace(s.AutomatedNumber) ? null : s.AutomatedNumber.Trim();
            s.Judgment = string.IsNullOrWhiteSpace(s.Judgment) ? null : s.Judgment.Trim();
            s.JudgmentText = string.IsNullOrWhiteSpace(s.JudgmentText) ? null : s.JudgmentText.Trim();
            s.FilingDate = s.FilingDate?.Date; s.JudgmentDate = s.JudgmentDate?.Date;
        }

        /// <summary>
        /// Every check runs and adds its message; Distinct collapses repeats, e.g. two inactive
        /// lookups give a single Err_ValueDisabled.
        /// </summary>
        private async Task<List<string>> ValidateAsync(Case c, Case? existing)
        {
            var errors = new List<string>();
            // Runs after Clean, so a whitespace-only subject fails as empty.
            if (c.Subject.Length == 0) errors.Add(_text.Get("Err_SubjectRequired"));
            if (c.Subject.Length > 300) errors.Add(_text.Format("Err_NameTooLong", 300));
            if (c.Notes?.Length > MaxText) errors.Add(_text.Format("Err_NameTooLong", MaxText));

            if (c.TypeId is null)
                errors.Add(_text.Format("Err_ParentRequired",
                    LookupCatalog.Get("CaseTypes").DisplayName(_text.IsArabic)));
            else if (!await ActiveOrUnchangedAsync("CaseTypes", c.TypeId.Value, existing?.TypeId))
                errors.Add(_text.Get("Err_ValueDisabled"));

            // The client role is optional; when set it must be active or unchanged.
            if (c.ClientRoleId is { } roleId
                && !await ActiveOrUnchangedAsync("PartyRoles", roleId, existing?.ClientRoleId))
                errors.Add(_text.Get("Err_ValueDisabled"));

            // An archived client fails only on create or when the case moves to it; a case already
            // linked to an archived client can still be saved.
            var client = await _clients.GetByIdAsync(c.ClientId);
            if (client is null) errors.Add(_text.Get("Err_ClientRequired"));
            else if (client.IsArchived && existing?.ClientId != c.ClientId)
                errors.Add(_text.Get("Err_ClientArchived"));

            var staff = (await _staff.GetAllAsync()).ToDictionary(s => s.Id);
            // The responsible lawyer is checked with the team; when none is set, only the team is
            // checked.
            foreach (var staffId in c.TeamIds.Append(c.ResponsibleLawyerId ?? Guid.Empty).Where(g => g != Guid.Empty))
            {
                // A member already assigned on the stored case may stay even if now inactive or
                // archived; a newly added one must be active.
                var unchanged = existing?.IsAssignedTo(staffId) == true;
                if (!staff.TryGetValue(staffId, out var member)) errors.Add(_text.Get("Err_NotFound"));
                else if ((!member.IsActive || member.IsArchived) && !unchanged)
                    errors.Add(_text.Format("Err_StaffInactive", member.NameAr));
            }

            // A null amount passes and zero is allowed.
            if (c.ClaimAmount is < 0) errors.Add(_text.Get("Err_AmountNegative"));
            // Closing on the opening date is allowed; only an earlier close date fails.
            if (c.CloseDate is { } close && close < c.OpenDate)
                errors.Add(_text.Get("Err_CloseBeforeOpen"));

            // Each opponent's role is compared with the stored opponent that has the same Id.
            foreach (var o in c.Opponents)
            {
                if (o.Name.Length > 200) errors.Add(_text.Format("Err_NameTooLong", 200));
                if (o.RoleId is { } partyRoleId
                    && !await ActiveOrUnchangedAsync("PartyRoles", partyRoleId,
                        existing?.Opponents.FirstOrDefault(x => x.Id == o.Id)?.RoleId))
                    errors.Add(_text.Get("Err_ValueDisabled"));
            }
            return errors.Distinct().ToList();
        }

        /// <summary>
        /// existing is one stored stage, given only by SaveStageAsync; CreateAsync passes all
        /// stages without it, so every lookup there must be active.
        /// </summary>
        private async Task<List<string>> ValidateStagesAsync(
            IEnumerable<CaseStage> stages, CaseStage? existing = null)
        {
            var errors = new List<string>();
            foreach (var s in stages)
            {
                if (s.DegreeId is null)
                    errors.Add(_text.Format("Err_ParentRequired",
                        LookupCatalog.Get("LitigationDegrees").DisplayName(_text.IsArabic)));
                else if (!await ActiveOrUnchangedAsync("LitigationDegrees", s.DegreeId.Value,
                            existing?.DegreeId))
                    errors.Add(_text.Get("Err_ValueDisabled"));
                // The court must resolve; an inactive court passes only when it equals the stored
                // stage's court.
                if (s.CourtId is { } courtId0)
                {
                    var court = await _lookups.GetItemAsync("Courts", courtId0);
                    if (court is null) errors.Add(_text.Get("Err_NotFound"));
                    else
                    {
                        if (!court.IsActive && existing?.CourtId != courtId0)
                            errors.Add(_text.Get("Err_ValueDisabled"));
                        // المحكمة مرتبطة بدرجة تقاضٍ، فيجب أن تطابق درجة المرحلة.
                        if (court.SecondaryParentId is { } required
                            && required != s.DegreeId)
                            errors.Add(_text.Get("Err_CourtDegreeMismatch"));
                    }
                }
                // A circuit must be a child of the chosen court through ParentId; without a court
                // the circuit is checked only for existence and activity.
                if (s.CircuitId is { } courtId)
                {
                    var circuit = await _lookups.GetItemAsync("Circuits", courtId);
                    if (circuit is null) errors.Add(_text.Get("Err_NotFound"));
                    else
                    {
                        if (!circuit.IsActive && existing?.CircuitId != courtId)
                            errors.Add(_text.Get("Err_ValueDisabled"));
                        if (s.CourtId is not null && circuit.ParentId != s.CourtId)
                            errors.Add(_text.Get("Err_CircuitCourtMismatch"));
                    }
                }
                // A null year passes; 1950 and 2200 themselves are allowed.
                if (s.Year is < 1950 or > 2200) errors.Add(_text.Get("Err_YearRange"));
                // Checked only when both dates exist; a same-day judgment passes.
                if (s.JudgmentDate is { } jd && s.FilingDate is { } fd && jd < fd)
                    errors.Add(_text.Get("Err_JudgmentBeforeFiling"));
                // Breaking any of the three limits (50, 300, MaxText) adds one error.
                if (s.AutomatedNumber?.Length > 50 || s.Judgment?.Length > 300
                    || s.JudgmentText?.Length > MaxText)
                    errors.Add(_text.Format("Err_NameTooLong", MaxText));
            }
            return errors.Distinct().ToList();
        }

        /// <summary>صالح الخيار، أو باق كما هو في سجل معطّل.</summary>
        private async Task<bool> ActiveOrUnchangedAsync(string list, Guid id, Guid? current)
        {
            // An unknown id always fails. An inactive one passes only when it equals current, so
            // with current null it must be active, e.g. a disabled type kept on an edited case
            // passes, but choosing it anew fails.
            var item = await _lookups.GetItemAsync(list, id);
            return item is not null && (item.IsActive || id == current);
        }

        /// <summary>
        /// Rewrites c.CustomFields before validating. Values for inactive definitions are restored
        /// from the stored case or dropped, and keys matching no definition are removed. Only
        /// active definitions are then validated, e.g. an inactive field stored as "5" and sent as
        /// "9" is saved as "5".
        /// </summary>
        private async Task<IReadOnlyList<string>> ValidateCustomFieldsAsync(Case c, Case? existing)
        {
            var all = await _customFields.GetDefinitionsAsync("cases", true);
            c.CustomFields ??= new();
            string? preserved;
            foreach (var d in all.Where(d => !d.IsActive))
            {
                string key = d.Id.ToString();
                if (existing?.CustomFields.TryGetValue(key, out preserved) == true) c.CustomFields[key] = preserved;
                else c.CustomFields.Remove(key);
            }
            // ToList takes a copy of the keys so entries can be removed while looping.
            foreach (var key in c.CustomFields.Keys.Where(
                k => all.All(d => d.Id.ToString() != k)).ToList()) c.CustomFields.Remove(key);
            return _customFields.ValidateValues(all.Where(d => d.IsActive), c.CustomFields);
        }

        /// <summary>
        /// Compares by position and ignores Id, so the same opponents in a different order count as
        /// a change.
        /// </summary>
        private static bool SameParties(List<CaseParty> a, List<CaseParty> b)
            => a.Count == b.Count && a.Zip(b).All(p => p.First.Name == p.Second.Name
                && p.First.RoleId == p.Second.RoleId && p.First.Lawyer == p.Second.Lawyer
                && p.First.Notes == p.Second.Notes);

        /// <summary>
        /// Starts the text with b when there are no earlier changes, otherwise joins with " · ".
        /// </summary>
        private static string Join(string a, string b)
            => string.IsNullOrEmpty(a) ? b : a + " · " + b;
        /// <summary>
        /// Blank or null becomes null; anything else is trimmed.
        /// </summary>
        internal static string? Opt(string? v) => string.IsNullOrWhiteSpace(v) ? null : v.Trim();
    }
}
