/*
 * Runs the staff module's operations behind permission checks. Reads return records with the civil
 * ID passed through the sensitive-data policy. Writes clean the input, validate it against the
 * stored record and the custom-field definitions, stamp the audit fields, save, and write an audit
 * entry. Create and update call Clean, ValidateAsync and ValidateCustomFieldsAsync in that order,
 * so validation always sees trimmed values. Archiving is a flag change that the registered archive
 * rules can block. Restoring reverses it while keeping each user linked to at most one active
 * staff member.
 */
using System.Text.RegularExpressions;
using BrinoMex.Core.Abstractions;
using BrinoMex.Core.Audit;
using BrinoMex.Core.Common;
using BrinoMex.Core.Configuration;
using BrinoMex.Core.CustomFields;
using BrinoMex.Core.Dashboard;
using BrinoMex.Core.Security;

namespace BrinoMex.Core.Staff;

/// <summary>
/// Staff module: register, structured editing, search, archive, restore. The
/// CRUD lives here in one place (archive-not-delete). Archived staff drop out
/// of every assignment dropdown while staying in history.
/// </summary>
public sealed partial class StaffService : IStaffService
{
    private readonly IRepository<StaffMember> _repo;
    private readonly IRepository<User> _users;
    private readonly ILookupService _lookups;
    private readonly IAuthorizationService _authz;
    private readonly ISensitiveDataPolicy _sensitive;
    private readonly IUserSession _session;
    /// <summary>
    /// ArchiveRules.CollectAsync gathers messages from every registered rule, and any message
    /// blocks the archive.
    /// </summary>
    private readonly IEnumerable<IArchiveRule<StaffMember>> _archiveRules;
    private readonly ICustomFieldService _customFields;
    private readonly AuditChangeDescriber _describer;
    private readonly IAuditService _audit;
    private readonly ITextProvider _text;

    private const string Area = "Staff";

    public StaffService(
        IRepository<StaffMember> repository,
        IRepository<User> users,
        ILookupService lookups,
        IAuthorizationService authz,
        ISensitiveDataPolicy sensitive,
        IUserSession session,
        IEnumerable<IArchiveRule<StaffMember>> archiveRules,
        ICustomFieldService customFields,
        AuditChangeDescriber describer,
        IAuditService audit,
        ITextProvider text)
    {
        _repo = repository; _users = users; _lookups = lookups; _authz = authz;
        _sensitive = sensitive; _session = session; _archiveRules = archiveRules;
        _customFields = customFields; _describer = describer; _audit = audit; _text = text;
    }

    /// <summary>
    /// Read methods throw through this helper. Write methods check the same permission themselves
    /// and return a failed result instead.
    /// </summary>
    private void Require(string action)
    { if (!_authz.Can("staff", action)) throw new PermissionDeniedException(_text.Get("Err_Forbidden")); }

    /// <summary>
    /// Changes the given instance in place and returns the same object.
    /// </summary>
    private StaffMember Present(StaffMember s)
    { s.CivilId = _sensitive.Present(s.CivilId); return s; }

    /// <summary>
    /// Filters in memory after loading every record. A null or blank search matches all records.
    /// Otherwise the trimmed term is matched against the names and the bar number ignoring case,
    /// against the mobile as entered, and against the stored civil ID only when the caller may view
    /// it. Matching runs before Present, so it sees the stored values. Results are sorted by
    /// NameAr.
    /// </summary>
    public async Task<IReadOnlyList<StaffMember>> SearchAsync(string? search, bool includeArchived)
    {
        Require("view");
        var all = await _repo.GetAllAsync();
        var term = search?.Trim() ?? "";

        return all
            .Where(x => includeArchived || !x.IsArchived)
            .Where(x => term.Length == 0
                || x.NameAr.Contains(term, StringComparison.OrdinalIgnoreCase)
                || x.NameEn.Contains(term, StringComparison.OrdinalIgnoreCase)
                || (x.Mobile?.Contains(term) ?? false)
                || (x.BarRegistrationNo?.Contains(term, StringComparison.OrdinalIgnoreCase) ?? false)
                || (_sensitive.CanView && (x.CivilId?.Contains(term) ?? false)))
            .OrderBy(x => x.NameAr)
            .Select(Present)
            .ToList();
    }

    public async Task<StaffMember?> GetAsync(Guid id)
    {
        Require("view");
        var s = await _repo.GetByIdAsync(id);
        return s is null ? null : Present(s);
    }

    /// <summary>
    /// Active, non-archived staff for assignment dropdowns: disabled/archived
    /// members drop out of these lists entirely. The one exception: editing a
    /// record whose existing value is a since-disabled member (the designation
    /// must still show its own current value) — pass that id via
    /// <paramref name="currentId"/>; here it is shown disabled but otherwise included.
    /// </summary>
    public async Task<IReadOnlyList<StaffOption>> GetOptionsAsync(Guid? currentId = null)
    {
        // A null currentId matches no record, so only active, non-archived members appear. For an
        // included inactive or archived member, the label is its display name followed by the
        // short disabled text in parentheses, and IsAvailable is false.
        var all = await _repo.GetAllAsync();
        return all
            .Where(x => (x.IsActive && !x.IsArchived) || x.Id == currentId)
            .OrderBy(x => x.NameAr)
            .Select(x => new StaffOption(
                x.Id,
                x.IsActive && !x.IsArchived ? x.DisplayName(_text.IsArabic) : x.DisplayName(_text.IsArabic) + " (" + _text.Get("Common_DisabledShort") + ")",
                x.IsActive && !x.IsArchived))
            .ToList();
    }

    /// <summary>
    /// Archived staff are skipped. If several active members share the user, the first one returned
    /// wins.
    /// </summary>
    public async Task<StaffMember?> GetByUserAsync(Guid userId)
        => (await _repo.FindAsync(s => s.UserId == userId && !s.IsArchived)).FirstOrDefault();

    public async Task<OperationResult<StaffMember>> CreateAsync(StaffMember staff)
    {
        if (!_authz.Can("staff", "create")) return OperationResult<StaffMember>.Fail(_text.Get("Err_Forbidden"));

        // Cleaning first means the length, format and duplicate checks see trimmed values. Blank
        // optional fields become null and skip their checks.
        Clean(staff);
        var errors = await ValidateAsync(staff, null);
        errors.AddRange(await ValidateCustomFieldsAsync(staff, null));
        if (errors.Count > 0) return OperationResult<StaffMember>.Fail([.. errors]);

        // The identity and creation stamps are assigned only after validation passes, and they
        // override whatever the caller supplied.
        staff.Id = Guid.NewGuid();
        staff.CreatedAt = DateTime.Now;
        staff.CreatedBy = _session.Current?.User.Id;
        staff.IsArchived = false;

        await _repo.AddAsync(staff);
        await _audit.LogAsync("Create", Area, _text.Format("Audit_StaffCreated", staff.NameAr), staff.Id.ToString());
        return OperationResult<StaffMember>.Ok(Present(staff));
    }

    /// <summary>
    /// Custom-field half of validation. Values of inactive fields are taken
    /// from the stored record (or dropped when it has none), keys that no
    /// longer match any definition are dropped — the definition is the
    /// authority on which keys this module recognizes — and the active fields
    /// are validated.
    /// </summary>
    private async Task<IReadOnlyList<string>> ValidateCustomFieldsAsync(StaffMember staff,
        StaffMember? existing)
    {
        // Inactive definitions are loaded too, so their keys are recognized below instead of being
        // dropped as strays.
        var definitions = await _customFields.GetDefinitionsAsync("staff", includeInactive: true);
        staff.CustomFields ??= new Dictionary<string, string>();

        // Inactive fields can't be changed through input. On update, a stored value for an
        // inactive field replaces the submitted one. On create (existing is null), the key is
        // removed.
        foreach (var d in definitions.Where(d => !d.IsActive))
        {
            var key = d.Id.ToString();
            if (existing?.CustomFields.TryGetValue(key, out var prior) == true)
                staff.CustomFields[key] = prior;
            else
                staff.CustomFields.Remove(key);
        }

        // Keys with no definition at all are stray/stale input — drop them
        // before validating.
        foreach (var key in staff.CustomFields.Keys.ToList().Where(k => definitions.All(d => d.Id.ToString() != k)))
            staff.CustomFields.Remove(key);

        // Only active definitions are validated, and only against the already pruned dictionary.
        return _customFields.ValidateValues(
            definitions.Where(d => d.IsActive), staff.CustomFields);
    }

    public async Task<OperationResult> UpdateAsync(StaffMember staff)
    {
        if (!_authz.Can("staff", "edit")) return OperationResult.Fail(_text.Get("Err_Forbidden"));

        var existing = await _repo.GetByIdAsync(staff.Id);
        if (existing is null) return OperationResult.Fail(_text.Get("Err_NotFound"));
        if (existing.IsArchived) return OperationResult.Fail(_text.Get("Err_Archived"));

        // A caller who can't view the civil ID holds the presented value, so the stored value is
        // put back before cleaning and validation.
        if (!_sensitive.CanView) staff.CivilId = existing.CivilId;

        Clean(staff);
        var errors = await ValidateAsync(staff, existing);
        errors.AddRange(await ValidateCustomFieldsAsync(staff, existing));
        if (errors.Count > 0) return OperationResult.Fail([.. errors]);

        // The creation stamps and the archive state come from the stored record, so an edit never
        // changes them. UpdatedBy is null when there is no session.
        staff.CreatedAt = existing.CreatedAt;
        staff.CreatedBy = existing.CreatedBy;
        staff.UpdatedAt = DateTime.Now;
        staff.UpdatedBy = _session.Current?.User.Id;
        staff.IsArchived = existing.IsArchived;

        var changes = await _describer.DescribeAsync(existing, staff);
        // A change of user link is appended as a separate note through Join.
        if (existing.UserId != staff.UserId) changes = Join(changes, _text.Get("Audit_StaffUserLinkChanged"));

        await _repo.UpdateAsync(staff);
        await _audit.LogAsync("Update", Area, _text.Format("Audit_StaffUpdated", staff.NameAr, changes), staff.Id.ToString());
        return OperationResult.Ok();
    }

    public async Task<OperationResult> ArchiveAsync(Guid id, string? reason)
    {
        // Archive and restore share the delete permission.
        if (!_authz.Can("staff", "delete")) return OperationResult.Fail(_text.Get("Err_Forbidden"));

        var staff = await _repo.GetByIdAsync(id);
        if (staff is null) return OperationResult.Fail(_text.Get("Err_NotFound"));
        // Archiving an already archived member succeeds without touching the record or writing an
        // audit entry.
        if (staff.IsArchived) return OperationResult.Ok();

        var blockers = await ArchiveRules.CollectAsync(_archiveRules, staff);
        // The generic blocked message comes first, followed by each rule's message.
        if (blockers.Count > 0) return OperationResult.Fail([_text.Get("Err_ArchiveBlocked"), .. blockers]);

        ArchiveRules.Archive(staff, _session.Current?.User.Id, reason);
        await _repo.UpdateAsync(staff);
        await _audit.LogAsync("Archive", Area, _text.Format("Audit_StaffArchived", staff.NameAr, reason ?? ""), staff.Id.ToString());
        return OperationResult.Ok();
    }

    public async Task<OperationResult> RestoreAsync(Guid id)
    {
        if (!_authz.Can("staff", "delete")) return OperationResult.Fail(_text.Get("Err_Forbidden"));

        var staff = await _repo.GetByIdAsync(id);
        if (staff is null) return OperationResult.Fail(_text.Get("Err_NotFound"));
        // Restoring a member that isn't archived succeeds without any change or audit entry.
        if (!staff.IsArchived) return OperationResult.Ok();

        // A user can be linked to only one active staff member at a time —
        // restoring must not reintroduce a duplicate of an existing active
        // link. If that user meanwhile got (or had) another active staff link,
        // restore unlinked rather than duplicate.
        if (staff.UserId is { } uid)
        {
            // This runs while the member is still archived, so it only finds other members. For
            // example, if member A was archived while linked to user U and member B now holds U, A
            // comes back with no user.
            var takenByOther = (await _repo.FindAsync(
                s => s.UserId == uid && !s.IsArchived)).Any();
            if (takenByOther) staff.UserId = null;
        }

        ArchiveRules.Restore(staff);
        await _repo.UpdateAsync(staff);
        await _audit.LogAsync("RestoreArchived", Area, _text.Format("Audit_StaffRestored", staff.NameAr), staff.Id.ToString());
        return OperationResult.Ok();
    }

    private static void Clean(StaffMember s)
    {
        // Names become empty rather than null so the length checks can run. Optional text fields
        // become null when blank, and the hire date loses its time part.
        s.NameAr = s.NameAr?.Trim() ?? "";
        s.NameEn = s.NameEn?.Trim() ?? "";
        s.CivilId = string.IsNullOrWhiteSpace(s.CivilId) ? null : s.CivilId.Trim();
        s.BarRegistrationNo = string.IsNullOrWhiteSpace(s.BarRegistrationNo) ? null : s.BarRegistrationNo.Trim();
        s.Mobile = string.IsNullOrWhiteSpace(s.Mobile) ? null : s.Mobile.Trim();
        s.Email = string.IsNullOrWhiteSpace(s.Email) ? null : s.Email.Trim();
        s.Notes = string.IsNullOrWhiteSpace(s.Notes) ? null : s.Notes.Trim();
        s.HireDate = s.HireDate?.Date;
    }

    /// <summary>
    /// Collects every failure rather than stopping at the first. On create, existing is null, so
    /// the self-exclusion below compares against null and excludes nothing.
    /// </summary>
    private async Task<List<string>> ValidateAsync(StaffMember s, StaffMember? existing)
    {
        var errors = new List<string>();

        if (s.NameAr.Length == 0) errors.Add(_text.Get("Err_NameArRequired"));
        // One message covers both names. For example, a 151-character NameEn fails even when
        // NameAr is fine.
        if (s.NameAr.Length > 150 || s.NameEn.Length > 150) errors.Add(_text.Format("Err_NameTooLong", 150));

        // Requires exactly twelve characters matched by \d, which in .NET also covers non-Latin
        // Unicode digits.
        if (s.CivilId is not null && !CivilIdPattern().IsMatch(s.CivilId))
            errors.Add(_text.Get("Err_CivilIdFormat"));

        if (s.Email is not null && !EmailPattern().IsMatch(s.Email))
            errors.Add(_text.Get("Err_EmailFormat"));

        // Clean has already truncated HireDate, so a hire date of today passes and tomorrow fails.
        if (s.HireDate is { } h && h > DateTime.Today) errors.Add(_text.Get("Err_HireDateFuture"));

        if (s.JobTitleId is { } jt && await _lookups.GetItemAsync("JobTitles", jt) is null)
            errors.Add(_text.Get("Err_NotFound"));

        var all = await _repo.GetAllAsync();
        // Archived members still count for civil ID uniqueness, but only non-archived members
        // count for a user link.
        if (s.CivilId is not null && all.Any(o => o.Id != existing?.Id && o.CivilId == s.CivilId))
            errors.Add(_text.Get("Err_CivilIdDuplicate"));

        if (s.UserId is { } uid)
        {
            if (await _users.GetByIdAsync(uid) is null)
                errors.Add(_text.Get("Err_NotFound"));
            else if (all.Any(o => o.Id != existing?.Id && !o.IsArchived && o.UserId == uid))
                errors.Add(_text.Get("Err_UserAlreadyLinked"));
        }

        return errors;
    }

    [GeneratedRegex(@"^\d{12}$")]
    private static partial Regex CivilIdPattern();
    [GeneratedRegex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$")]
    private static partial Regex EmailPattern();

    /// <summary>
    /// Example: Join("", "b") gives "b", and Join("a", "b") gives "a · b".
    /// </summary>
    static string Join(string a, string b) => string.IsNullOrEmpty(a) ? b : a + " · " + b;
}
