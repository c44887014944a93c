/*
 * Keeps the client register and its powers of attorney behind permission checks, masking,
 * validation and audit logging. Read methods call Require("view") and pass each returned entity
 * through Present, which swaps the civil id, commercial registration and power-of-attorney number
 * for whatever the sensitive-data policy lets the caller see. Write methods check a permission
 * through Can and return a failed OperationResult instead of throwing. They then run Clean,
 * Validate, the duplicate check and the custom-field check in that order, before stamping ids,
 * numbers, users and times and writing to the repository. Each successful change writes one audit
 * entry keyed by the record id. Archiving and restoring go through ArchiveRules, which can refuse
 * a client while blockers remain.
 */
using System.Text.RegularExpressions;
using BrinoMex.Core.Abstractions;
using BrinoMex.Core.Audit;
using BrinoMex.Core.Common;
using BrinoMex.Core.Configuration;
using BrinoMex.Core.CustomFields;
using BrinoMex.Core.Files;
using BrinoMex.Core.Security;

namespace BrinoMex.Core.Clients;

/// <summary>
/// Handles the customer register and the powers of attorney attached to it. A customer is the
/// client (individual or company); a power of attorney is a statement, kept as a scanned copy,
/// that someone is entitled to act for them.
///
/// The civil id and the commercial registration number are sensitive. A user without the
/// "view sensitive data" permission gets back the customer with those fields masked; when such
/// a user saves, the stored values are kept, so the stars never overwrite the database.
/// </summary>
public sealed partial class ClientService(IRepository<Client> clients, IRepository<PowerOfAttorney> poas,
    ILookupService lookups, INumberingService numbering, IAttachmentStore attachments,
    IAuthorizationService authz, ISensitiveDataPolicy sensitive, IUserSession session,
    IEnumerable<IArchiveRule<Client>> archiveRules, ICustomFieldService customFields,
    AuditChangeDescriber describer, IAuditService audit, ITextProvider text) : IClientService
{
    /// <summary>
    /// Area name written into every audit entry made by this class.
    /// </summary>
    private const string Area = "Clients";

    /// <summary>A power of attorney is about to expire inside this many days.</summary>
    public const int ExpiryWarningDays = 30;

    /// <summary>
    /// Throws instead of returning a failure, so read methods whose return types carry no error use
    /// it; the permission area is always "clients".
    /// </summary>
    private void Require(string action)
    {
        if (!authz.Can("clients", action))
            throw new PermissionDeniedException(text.Get("Err_Forbidden"));
    }

    /// <summary>
    /// Same check as Require, but it returns a bool so that write methods can answer with
    /// OperationResult.Fail and the forbidden message instead of an exception.
    /// </summary>
    private bool Can(string action) => authz.Can("clients", action);

    /// <summary>Masks the sensitive fields when the caller may not see them in clear.</summary>
    private Client Present(Client c)
    {
        // Overwrites the fields on the instance it is given and returns that same instance, so
        // whatever the caller holds afterwards shows the presented values.
        c.CivilId = sensitive.Present(c.CivilId);
        c.CommercialRegistration = sensitive.Present(c.CommercialRegistration);
        return c;
    }

    private PowerOfAttorney Present(PowerOfAttorney p)
    {
        // The number falls back to an empty string when the policy returns null, matching the
        // non-null number that the save path keeps.
        p.Number = sensitive.Present(p.Number) ?? "";
        return p;
    }

    // ------------------------------------------------------------------ customers

    public async Task<IReadOnlyList<Client>> SearchAsync(string? search, ClientType? type,
        bool includeArchived)
    {
        // Only reading needs a permission here; the text filter below also applies the
        // sensitive-data policy on its own.
        Require("view");
        // A null search becomes empty, and an empty search matches every record.
        var s = search?.Trim() ?? "";
        // Whitespace and hyphens are stripped for the phone comparisons, so "055 12-34" becomes
        // "0551234"; stored Mobile and Phone are searched as they are.
        var digits = PhoneSeparators().Replace(s, "");

        // The whole table is loaded and every filter, sort and mask runs in memory.
        var all = await clients.GetAllAsync();
        return all
            .Where(c => includeArchived || !c.IsArchived)
            .Where(c => type == null || c.Type == type)
            .Where(c =>
            {
                // With no search text, only the archive and type filters decide what is returned.
                if (s.Length == 0) return true;
                // The civil id and the CR number are only matched for a user who may see them.
                return c.Number.Contains(s, StringComparison.OrdinalIgnoreCase)
                    || c.NameAr.Contains(s, StringComparison.OrdinalIgnoreCase)
                    || c.NameEn.Contains(s, StringComparison.OrdinalIgnoreCase)
                    || digits.Length >= 3 && (c.Mobile?.Contains(digits) == true || c.Phone?.Contains(digits) == true)
                    || c.Email?.Contains(s, StringComparison.OrdinalIgnoreCase) == true
                    || sensitive.CanView && (c.CivilId?.Contains(s) == true
                        || c.CommercialRegistration?.Contains(s, StringComparison.OrdinalIgnoreCase) == true);
            })
            .OrderByDescending(c => c.CreatedAt)
            .Select(Present)
            .ToList();
    }

    public async Task<Client?> GetAsync(Guid id)
    {
        Require("view");
        // An unknown id gives null, and a found record comes back masked.
        var c = await clients.GetByIdAsync(id);
        return c == null ? null : Present(c);
    }

    public async Task<IReadOnlyList<ClientOption>> GetOptionsAsync(Guid? currentId = null)
    {
        // An archived client stays in the list only when it is the currentId, so a record that
        // already points to it can still show its choice; the list is sorted by Arabic name
        // whatever the display language.
        var all = await clients.GetAllAsync();
        return all
            .Where(c => !c.IsArchived || c.Id == currentId)
            .OrderBy(c => c.NameAr)
            .Select(c => new ClientOption(c.Id, c.Number, c.DisplayName(text.IsArabic)))
            .ToList();
    }

    public async Task<IReadOnlyDictionary<Guid, string>> GetNamesAsync()
    {
        // Archived clients are included, so names on older records still resolve; ids are unique
        // keys, so ToDictionary has one entry per client.
        var all = await clients.GetAllAsync();
        return all.ToDictionary(c => c.Id, c => c.DisplayName(text.IsArabic));
    }

    /// <summary>
    /// Looks for another customer that shares the civil id / CR number (an error) or the same
    /// mobile (a warning).
    /// </summary>
    public async Task<DuplicateCheck> CheckDuplicatesAsync(Client client)
    {
        // Errors and warnings are kept apart; Create and Update add only the errors, so a shared
        // mobile is reported but never blocks a save here.
        var result = new DuplicateCheck();
        // The client itself is excluded so that an update does not match its own stored row.
        var all = (await clients.GetAllAsync()).Where(c => c.Id != client.Id).ToList();

        var civil = client.CivilId?.Trim();
        // A masked value is not the real id, so it is skipped instead of being compared.
        if (!string.IsNullOrEmpty(civil) && !SensitiveMask.IsMasked(civil))
        {
            // The civil id is compared exactly, and only the first other client found is reported.
            var other = all.FirstOrDefault(c => c.CivilId == civil);
            if (other != null)
                result.Errors.Add(text.Format("Err_ClientCivilIdDuplicate", other.Number, other.NameAr));
        }

        var cr = client.CommercialRegistration?.Trim();
        if (!string.IsNullOrEmpty(cr) && !SensitiveMask.IsMasked(cr))
        {
            // The CR number is compared ignoring case, unlike the civil id.
            var other = all.FirstOrDefault(c =>
                string.Equals(c.CommercialRegistration, cr, StringComparison.OrdinalIgnoreCase));
            if (other != null)
                result.Errors.Add(text.Format("Err_ClientCrDuplicate", other.Number, other.NameAr));
        }

        // Mobiles are compared on their digits only, so "+965 5555-1234" and "96555551234" match;
        // every other client with that mobile adds its own warning.
        var mobile = Digits(client.Mobile);
        if (mobile.Length > 0)
        {
            foreach (var other in all.Where(c => Digits(c.Mobile) == mobile))
                result.Warnings.Add(text.Format("Warn_ClientMobileDuplicate", other.Number, other.NameAr));
        }

        return result;
    }

    public async Task<OperationResult<Client>> CreateAsync(Client client)
    {
        if (!Can("create"))
            return OperationResult<Client>.Fail(text.Get("Err_Forbidden"));

        // Clean must come first: Validate relies on NameAr never being null and on blank optional
        // fields already being null.
        Clean(client);
        var errors = Validate(client);
        errors.AddRange((await CheckDuplicatesAsync(client)).Errors);
        errors.AddRange(await ValidateCustomFieldsAsync(client, null));
        if (errors.Count > 0)
            return OperationResult<Client>.Fail(errors.ToArray());

        // Id, number and creation stamps are set only after every check has passed, so a rejected
        // create never calls the numbering service.
        client.Id = Guid.NewGuid();
        client.Number = await numbering.NextAsync("clients");
        client.CreatedAt = DateTime.Now;
        client.CreatedBy = session.Current?.User.Id;
        client.IsArchived = false;
        await clients.AddAsync(client);

        await audit.LogAsync("Create", Area, text.Format("Audit_ClientCreated", client.Number, client.NameAr),
            entityId: client.Id.ToString());
        // The caller gets back the stored instance with the policy's masking applied.
        return OperationResult<Client>.Ok(Present(client));
    }

    public async Task<OperationResult> UpdateAsync(Client client)
    {
        if (!Can("edit"))
            return OperationResult.Fail(text.Get("Err_Forbidden"));

        // The stored record is loaded to guard against missing or archived rows and to supply the
        // fields the form may not change.
        var existing = await clients.GetByIdAsync(client.Id);
        if (existing == null)
            return OperationResult.Fail(text.Get("Err_NotFound"));
        if (existing.IsArchived)
            return OperationResult.Fail(text.Get("Err_Archived"));

        // The form could not show the sensitive fields and it sent them back masked or empty
        // — put the stored values back instead of erasing them.
        if (!sensitive.CanView)
        {
            // This runs before Clean, so Clean then clears whichever of the two values does not
            // fit the client's type.
            client.CivilId = existing.CivilId;
            client.CommercialRegistration = existing.CommercialRegistration;
        }

        Clean(client);
        var errors = Validate(client);
        errors.AddRange((await CheckDuplicatesAsync(client)).Errors);
        errors.AddRange(await ValidateCustomFieldsAsync(client, existing));
        if (errors.Count > 0)
            return OperationResult.Fail(errors.ToArray());

        // The number, the creation stamps and the archive flag always come from the stored record,
        // whatever the form sent.
        client.Number = existing.Number;
        client.CreatedAt = existing.CreatedAt;
        client.CreatedBy = existing.CreatedBy;
        client.IsArchived = existing.IsArchived;
        client.UpdatedAt = DateTime.Now;
        client.UpdatedBy = session.Current?.User.Id;

        // Changes are described against the stored copy before the repository update overwrites
        // it.
        var changes = await describer.DescribeAsync(existing, client);
        await clients.UpdateAsync(client);
        await audit.LogAsync("Update", Area, text.Format("Audit_ClientUpdated", client.Number, changes),
            entityId: client.Id.ToString());
        return OperationResult.Ok();
    }

    public async Task<IReadOnlyList<string>> GetArchiveBlockersAsync(Guid id)
    {
        var client = await clients.GetByIdAsync(id);
        // An unknown id gives an empty list of blockers.
        return client == null ? [] : await ArchiveRules.CollectAsync(archiveRules, client);
    }

    public async Task<OperationResult> ArchiveAsync(Guid id, string? reason)
    {
        if (!Can("delete"))
            return OperationResult.Fail(text.Get("Err_Forbidden"));

        var client = await clients.GetByIdAsync(id);
        if (client == null)
            return OperationResult.Fail(text.Get("Err_NotFound"));
        // Archiving a client that is already archived succeeds without writing an audit entry.
        if (client.IsArchived)
            return OperationResult.Ok();

        var blockers = await ArchiveRules.CollectAsync(archiveRules, client);
        if (blockers.Count > 0)
            return OperationResult.Fail([text.Get("Err_ArchiveBlocked"), .. blockers]);

        ArchiveRules.Archive(client, session.Current?.User.Id, reason);
        await clients.UpdateAsync(client);
        await audit.LogAsync("Archive", Area, text.Format("Audit_ClientArchived", client.Number, reason ?? ""),
            entityId: client.Id.ToString());
        return OperationResult.Ok();
    }

    public async Task<OperationResult> RestoreAsync(Guid id)
    {
        if (!Can("delete"))
            return OperationResult.Fail(text.Get("Err_Forbidden"));

        var client = await clients.GetByIdAsync(id);
        if (client == null)
            return OperationResult.Fail(text.Get("Err_NotFound"));
        // Restoring an active client succeeds without doing anything; unlike archiving, restoring
        // checks no blockers.
        if (!client.IsArchived)
            return OperationResult.Ok();

        ArchiveRules.Restore(client);
        await clients.UpdateAsync(client);
        await audit.LogAsync("RestoreArchived", Area, text.Format("Audit_ClientRestored", client.Number),
            entityId: client.Id.ToString());
        return OperationResult.Ok();
    }

    // ------------------------------------------------------------------ powers of attorney

    public async Task<IReadOnlyList<PowerOfAttorney>> GetPowersOfAttorneyAsync(Guid clientId,
        bool includeArchived)
    {
        Require("view");
        // An unknown client id simply gives an empty list.
        var all = await poas.FindAsync(p => p.ClientId == clientId);
        return all
            .Where(p => includeArchived || !p.IsArchived)
            .OrderByDescending(p => p.IssueDate)
            .Select(Present)
            .ToList();
    }

    public async Task<OperationResult<PowerOfAttorney>> SavePowerOfAttorneyAsync(
        PowerOfAttorney poa, string? newAttachmentPath)
    {
        if (!Can("edit"))
            return OperationResult<PowerOfAttorney>.Fail(text.Get("Err_Forbidden"));

        var client = await clients.GetByIdAsync(poa.ClientId);
        if (client == null)
            return OperationResult<PowerOfAttorney>.Fail(text.Get("Err_NotFound"));
        if (client.IsArchived)
            return OperationResult<PowerOfAttorney>.Fail(text.Get("Err_Archived"));

        // Guid.Empty marks a new power; an id that is not in the repository also leads to the
        // create branch, which then gives the record a new id.
        var existing = poa.Id != Guid.Empty
            ? await poas.GetByIdAsync(poa.Id)
            : null;

        // As with clients, a caller who cannot see the number gets the stored number kept on edit.
        if (existing != null && !sensitive.CanView)
            poa.Number = existing.Number;

        poa.Number = poa.Number?.Trim() ?? "";
        poa.IssuingAuthority = string.IsNullOrWhiteSpace(poa.IssuingAuthority) ? null : poa.IssuingAuthority.Trim();
        poa.Notes = string.IsNullOrWhiteSpace(poa.Notes) ? null : poa.Notes.Trim();
        // Time parts are dropped so that the date checks below, and later expiry queries, compare
        // whole days.
        poa.IssueDate = poa.IssueDate.Date;
        poa.ExpiryDate = poa.ExpiryDate?.Date;

        var errors = new List<string>();
        if (poa.Number.Length == 0)
            errors.Add(text.Get("Err_PoaNumberRequired"));
        // The type must be set and must exist in the PoaTypes lookup; the missing-type message
        // names that lookup in the current language.
        if (poa.TypeId == null)
            errors.Add(text.Format("Err_ParentRequired", LookupCatalog.Get("PoaTypes").DisplayName(text.IsArabic)));
        else if (await lookups.GetItemAsync("PoaTypes", poa.TypeId.Value) == null)
            errors.Add(text.Get("Err_NotFound"));
        // A missing expiry date is allowed and counts as open-ended.
        if (poa.ExpiryDate is DateTime expiry && expiry < poa.IssueDate)
            errors.Add(text.Get("Err_ExpiryBeforeIssue"));
        // An issue date of today is accepted; only later dates are refused.
        if (poa.IssueDate > DateTime.Today)
            errors.Add(text.Get("Err_IssueDateFuture"));
        // The size limit is 200 × 1024 × 1024 = 209,715,200 bytes, so a file of exactly that size
        // passes.
        if (newAttachmentPath != null && !File.Exists(newAttachmentPath))
            errors.Add(text.Get("Err_FileNotFound"));
        else if (newAttachmentPath != null && new FileInfo(newAttachmentPath).Length > 200L * 1024 * 1024)
            errors.Add(text.Get("Err_FileTooLarge"));

        if (errors.Count > 0)
            return OperationResult<PowerOfAttorney>.Fail(errors.ToArray());

        // Edits to an archived power are refused before a new file is stored.
        if (existing is { IsArchived: true })
            return OperationResult<PowerOfAttorney>.Fail(text.Get("Err_Archived"));

        // The file is stored only after validation. On an edit without a new file the stored
        // attachment is kept, whatever the form sent.
        if (newAttachmentPath != null)
            poa.Attachment = await attachments.SaveAsync(newAttachmentPath, "poa", "Attachments");
        else if (existing != null)
            poa.Attachment = existing.Attachment;

        if (existing == null)
        {
            poa.Id = Guid.NewGuid();
            poa.CreatedAt = DateTime.Now;
            poa.CreatedBy = session.Current?.User.Id;
            await poas.AddAsync(poa);
            // The audit text carries the masked form of the number, never the clear value.
            await audit.LogAsync("Create", Area, text.Format("Audit_PoaAdded", client.Number, SensitiveMask.Mask(poa.Number) ?? ""),
                entityId: poa.Id.ToString());
        }
        else
        {
            poa.CreatedAt = existing.CreatedAt;
            poa.CreatedBy = existing.CreatedBy;
            poa.IsArchived = existing.IsArchived;
            poa.UpdatedAt = DateTime.Now;
            poa.UpdatedBy = session.Current?.User.Id;

            var changes = await describer.DescribeAsync(existing, poa);
            // The describer's text and the replacement note are joined with " · ", and the note
            // stands alone when nothing else changed.
            if (newAttachmentPath != null)
                changes = string.IsNullOrEmpty(changes) ? text.Get("Audit_AttachmentReplaced")
                    : changes + " · " + text.Get("Audit_AttachmentReplaced");
            await poas.UpdateAsync(poa);
            await audit.LogAsync("Update", Area, text.Format("Audit_PoaUpdated", client.Number, changes),
                entityId: poa.Id.ToString());
        }

        // The saved instance comes back masked, just as the customer does in CreateAsync.
        return OperationResult<PowerOfAttorney>.Ok(Present(poa));
    }

    public async Task<OperationResult> ArchivePowerOfAttorneyAsync(Guid poaId, string? reason)
    {
        if (!Can("delete"))
            return OperationResult.Fail(text.Get("Err_Forbidden"));

        var poa = await poas.GetByIdAsync(poaId);
        if (poa == null)
            return OperationResult.Fail(text.Get("Err_NotFound"));
        // Archiving an already archived power succeeds without an audit entry.
        if (poa.IsArchived)
            return OperationResult.Ok();

        ArchiveRules.Archive(poa, session.Current?.User.Id, reason);
        await poas.UpdateAsync(poa);

        // The client is looked up only for the audit text; a missing client leaves the number
        // empty.
        var client = await clients.GetByIdAsync(poa.ClientId);
        await audit.LogAsync("Archive", Area, text.Format("Audit_PoaArchived", client?.Number ?? "", reason ?? ""),
            entityId: poa.Id.ToString());
        return OperationResult.Ok();
    }

    /// <summary>
    /// Powers of attorney expiring within the given number of days, with the customer each
    /// one belongs to.
    /// </summary>
    public async Task<IReadOnlyList<(PowerOfAttorney Poa, Client Client)>> GetExpiringPowersOfAttorneyAsync(int days)
    {
        Require("view");
        // Archived clients are left out of the dictionary, so their powers drop out of the result
        // through the ContainsKey test.
        var clientsById = (await clients.GetAllAsync())
            .Where(c => !c.IsArchived)
            .ToDictionary(c => c.Id);
        var all = await poas.GetAllAsync();
        // Results are ordered with the soonest expiry first, and both the power and its client are
        // masked.
        return all
            .Where(p => !p.IsArchived && p.ExpiresWithin(days) && clientsById.ContainsKey(p.ClientId))
            .OrderBy(p => p.ExpiryDate)
            .Select(p => (Present(p), Present(clientsById[p.ClientId])))
            .ToList();
    }

    /// <summary>
    /// Checks the custom field values. An inactive field keeps what it was holding instead of
    /// being cleared, and values of fields that no longer exist are dropped.
    /// </summary>
    private async Task<IReadOnlyList<string>> ValidateCustomFieldsAsync(Client client, Client? existing)
    {
        var all = await customFields.GetDefinitionsAsync("clients", true);
        // A null dictionary is replaced so that the loops below can write into it.
        client.CustomFields ??= new Dictionary<string, string?>();

        // For example, if an inactive field held "A" and the form sends "B", "A" is put back; on
        // create there is no stored record, so the key is removed.
        foreach (var hidden in all.Where(d => !d.IsActive))
        {
            var key = hidden.Id.ToString();
            if (existing?.CustomFields.TryGetValue(key, out var previous) == true)
                client.CustomFields[key] = previous;
            else
                client.CustomFields.Remove(key);
        }
        // ToList takes a copy of the keys first, because removing entries while enumerating the
        // dictionary itself would throw.
        foreach (var key in client.CustomFields.Keys.Where(k => all.All(d => d.Id.ToString() != k)).ToList())
            client.CustomFields.Remove(key);

        // Only active definitions are validated, so retained values of inactive fields are never
        // rejected.
        return customFields.ValidateValues(all.Where(d => d.IsActive), client.CustomFields);
    }

    /// <summary>
    /// Powers of attorney whose expiry falls in the given date range, with the customer each
    /// one belongs to. Includes powers already expired in range.
    /// </summary>
    public async Task<IReadOnlyList<(PowerOfAttorney Poa, Client Client)>> GetPowersOfAttorneyExpiringBetweenAsync(
        DateTime from, DateTime to)
    {
        Require("view");
        // As in the expiring list, powers of archived clients drop out because those clients are
        // not in the dictionary.
        var clientsById = (await clients.GetAllAsync())
            .Where(c => !c.IsArchived)
            .ToDictionary(c => c.Id);
        var all = await poas.GetAllAsync();
        // Both ends of the range count and only the date parts are compared, so from = to gives
        // the powers expiring on that single day; powers with no expiry date are never listed.
        return all
            .Where(p => !p.IsArchived && p.ExpiryDate is { } e && e.Date >= from.Date && e.Date <= to.Date
                && clientsById.ContainsKey(p.ClientId))
            .OrderBy(p => p.ExpiryDate)
            .Select(p => (Present(p), Present(clientsById[p.ClientId])))
            .ToList();
    }

    /// <summary>
    /// Keeps only the characters for which char.IsDigit is true; a null value gives an empty
    /// string.
    /// </summary>
    private static string Digits(string? v) => new string((v ?? "").Where(char.IsDigit).ToArray());

    private static void Clean(Client c)
    {
        // Names become empty rather than null, while every blank optional field becomes null,
        // which is what Validate and the duplicate check expect.
        c.NameAr = c.NameAr?.Trim() ?? "";
        c.NameEn = c.NameEn?.Trim() ?? "";
        c.CivilId = string.IsNullOrWhiteSpace(c.CivilId) ? null : c.CivilId.Trim();
        c.CommercialRegistration = string.IsNullOrWhiteSpace(c.CommercialRegistration) ? null : c.CommercialRegistration.Trim();
        c.Nationality = string.IsNullOrWhiteSpace(c.Nationality) ? null : c.Nationality.Trim();
        c.Mobile = string.IsNullOrWhiteSpace(c.Mobile) ? null : c.Mobile.Trim();
        c.Phone = string.IsNullOrWhiteSpace(c.Phone) ? null : c.Phone.Trim();
        c.Email = string.IsNullOrWhiteSpace(c.Email) ? null : c.Email.Trim();
        c.Address = string.IsNullOrWhiteSpace(c.Address) ? null : c.Address.Trim();
        c.RepresentativeName = string.IsNullOrWhiteSpace(c.RepresentativeName) ? null : c.RepresentativeName.Trim();
        c.RepresentativeCapacity = string.IsNullOrWhiteSpace(c.RepresentativeCapacity) ? null : c.RepresentativeCapacity.Trim();
        c.Notes = string.IsNullOrWhiteSpace(c.Notes) ? null : c.Notes.Trim();
        // An individual loses any CR number and every other type loses any civil id, so only one
        // of the two is ever stored.
        if (c.Type == ClientType.Individual)
            c.CommercialRegistration = null;
        else
            c.CivilId = null;
    }

    private List<string> Validate(Client c)
    {
        var errors = new List<string>();
        // Only the Arabic name is required; both names share the 200-character limit and one error
        // message.
        if (c.NameAr.Length == 0)
            errors.Add(text.Get("Err_NameArRequired"));
        if (c.NameAr.Length > 200 || c.NameEn.Length > 200)
            errors.Add(text.Format("Err_NameTooLong", 200));
        // The pattern needs exactly twelve digits; .NET's \d also accepts other Unicode decimal
        // digits, such as Arabic-Indic ones.
        if (c.CivilId != null && !CivilIdPattern().IsMatch(c.CivilId))
            errors.Add(text.Get("Err_CivilIdFormat"));
        // The CR limit of 50 reuses the name-length message with 50 as its argument.
        if (c.CommercialRegistration is { } cr && cr.Length > 50)
            errors.Add(text.Format("Err_NameTooLong", 50));
        if (c.Email != null && !EmailPattern().IsMatch(c.Email))
            errors.Add(text.Get("Err_EmailFormat"));
        // No contact at all leaves the customer unreachable from then on.
        if (c.Mobile == null && c.Phone == null && c.Email == null)
            errors.Add(text.Get("Err_ClientContactRequired"));
        return errors;
    }

    /// <summary>
    /// Whole-string match of twelve digits, with no separators allowed.
    /// </summary>
    [GeneratedRegex(@"^\d{12}$")]
    private static partial Regex CivilIdPattern();

    /// <summary>
    /// One "@" with no whitespace, and a dot somewhere after the "@" with text on both sides of it.
    /// </summary>
    [GeneratedRegex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$")]
    private static partial Regex EmailPattern();

    /// <summary>
    /// Only whitespace and hyphens count as separators; plus signs, dots and parentheses stay in
    /// the search digits.
    /// </summary>
    [GeneratedRegex(@"[\s\-]")]
    private static partial Regex PhoneSeparators();
}
