/*
 * Serves document search, reads and writes behind permission checks on "documents", and hides any
 * document whose case is missing or not accessible to the current user. Write methods run in a
 * fixed order: permission, then a repository lookup plus a visibility check through GetAsync, then
 * an archived check, then Clean, then the validators. The validators collect error strings instead
 * of throwing. Only when there are no errors is the file stored, the repository written and an
 * audit entry logged. Each upload becomes a new numbered DocumentVersion and earlier versions stay
 * in the list.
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

namespace BrinoMex.Core.Documents;

/// <summary>
/// Поиск, CRUD документов с версиями и файлами, архивация и экспорт.
/// Видимость по делу пользователя не просачивается ни в одном методе.
/// </summary>
public sealed class DocumentService : IDocumentService
{
    /// <summary>
    /// Tags every audit entry and is passed as the last argument to store.SaveAsync for each stored
    /// version.
    /// </summary>
    const string Area = "Documents";
    /// <summary>
    /// Caps both the document title and a version note after trimming.
    /// </summary>
    public const int MaxTitle = 300;

    readonly IRepository<LegalDocument> documents;
    readonly IRepository<Case> cases;
    readonly IRepository<Client> clients;
    readonly IAttachmentStore store;
    readonly ILookupService lookups;
    readonly ICaseAccessPolicy access;
    readonly IAuthorizationService authz;
    readonly IUserSession session;
    readonly ICustomFieldService customFields;
    readonly AuditChangeDescriber describer;
    readonly IAuditService audit;
    readonly ITextProvider text;

    public DocumentService(
        IRepository<LegalDocument> documents,
        IRepository<Case> cases,
        IRepository<Client> clients,
        IAttachmentStore store,
        ILookupService lookups,
        ICaseAccessPolicy access,
        IAuthorizationService authz,
        IUserSession session,
        ICustomFieldService customFields,
        AuditChangeDescriber describer,
        IAuditService audit,
        ITextProvider text)
    {
        this.documents = documents;
        this.cases = cases;
        this.clients = clients;
        this.store = store;
        this.lookups = lookups;
        this.access = access;
        this.authz = authz;
        this.session = session;
        this.customFields = customFields;
        this.describer = describer;
        this.audit = audit;
        this.text = text;
    }

    /// <summary>
    /// Every check targets the "documents" resource with one of the actions view, create, edit or
    /// delete.
    /// </summary>
    bool Can(string action) => authz.Can("documents", action);

    /// <summary>
    /// Only SearchAsync and GetAsync throw here; the other methods call Can and return a failed
    /// result. Write methods call GetAsync for the visibility check, so a user without view also
    /// gets PermissionDeniedException from them.
    /// </summary>
    void Require(string action)
    {
        if (!Can(action))
            throw new PermissionDeniedException(text.Get("Err_Forbidden"));
    }

    // ---------------------------------------------------------------
    // Поиск — только доступные пользователю документы
    // ---------------------------------------------------------------

    public async Task<IReadOnlyList<DocumentEntry>> SearchAsync(DocumentQuery q)
    {
        Require("view");
        // Cases are loaded once into a dictionary so each document's case is found by key, and
        // filter is then applied to each case as a predicate.
        var allCases = (await cases.GetAllAsync()).ToDictionary(c => c.Id);
        var filter = await access.GetFilterAsync();
        // A null or blank search becomes empty, which turns the text filter off.
        string s = q.Search?.Trim() ?? "";

        // A document with no CaseId always passes the visibility filter. One whose CaseId matches
        // no loaded case is dropped, just like an inaccessible one. Text matches the title,
        // description, current file's original name or case number, ignoring case, so "17" finds
        // case number "A-17/5". Results come newest Date first, with ties broken by CreatedAt.
        return (await documents.GetAllAsync())
            .Where(d => q.IncludeArchived || !d.IsArchived)
            .Where(d => !d.CaseId.HasValue || (allCases.TryGetValue(d.CaseId.Value, out var dc) && filter(dc)))
            .Where(d => q.TypeId == null || d.TypeId == q.TypeId)
            .Where(d => q.CaseId == null || d.CaseId == q.CaseId)
            .Where(d => q.ClientId == null || d.ClientId == q.ClientId)
            .Select(d => new DocumentEntry(d, d.CaseId.HasValue ? allCases.GetValueOrDefault(d.CaseId.Value) : null))
            .Where(e => s.Length == 0
                || e.Document.Title.Contains(s, StringComparison.OrdinalIgnoreCase)
                || (e.Document.Description?.Contains(s, StringComparison.OrdinalIgnoreCase) ?? false)
                || (e.Document.Current?.File.OriginalName.Contains(s, StringComparison.OrdinalIgnoreCase) ?? false)
                || (e.Case?.Number.Contains(s, StringComparison.OrdinalIgnoreCase) ?? false))
            .OrderByDescending(e => e.Document.Date).ThenByDescending(e => e.Document.CreatedAt)
            .ToList();
    }

    /// <summary>
    /// Acts as the visibility gate for the other methods. It returns null both for an unknown id
    /// and for a case the user cannot access, so callers report not found either way.
    /// </summary>
    public async Task<DocumentEntry?> GetAsync(Guid id)
    {
        Require("view");
        var d = await documents.GetByIdAsync(id);
        if (d is null) return null;

        Case? c = null;
        // AccessDenied is audited only when the case exists but is denied; a CaseId pointing to no
        // case returns null without an audit entry.
        if (d.CaseId is Guid caseId)
        {
            c = await cases.GetByIdAsync(caseId);
            if (c is null || !await access.CanAccessAsync(c))
            {
                // Доступ запрещён — сотрудник не подозревает о существовании дела.
                if (c is not null)
                    await audit.LogAsync("AccessDenied", Area, text.Format("Audit_CaseAccessDenied", c.Number), d.Id.ToString());
                return null;
            }
        }
        return new DocumentEntry(d, c);
    }

    // ---------------------------------------------------------------
    // Запись
    // ---------------------------------------------------------------

    public async Task<OperationResult<LegalDocument>> CreateAsync(LegalDocument d, string? sourcePath)
    {
        // Clean runs before validation so that length and empty checks apply to the trimmed title.
        if (!Can("create")) return OperationResult<LegalDocument>.Fail(text.Get("Err_Forbidden"));
        Clean(d);
        var errors = await ValidateAsync(d, existing: null);
        errors.AddRange(ValidateFile(sourcePath));
        errors.AddRange(await ValidateCustomFieldsAsync(d, null));
        // Distinct merges repeated messages, for example Err_NotFound raised by both the type and
        // the client lookups.
        if (errors.Count > 0) return OperationResult<LegalDocument>.Fail(errors.Distinct().ToArray());

        // Server-owned fields overwrite whatever the caller sent, and a new document always starts
        // unarchived.
        d.Id = Guid.NewGuid();
        d.CreatedAt = DateTime.Now;
        d.CreatedBy = session.Current?.User.Id;
        d.IsArchived = false;
        // ValidateFile has already rejected a blank or missing path, so the null-forgiving
        // operator holds here. The first version is numbered 1.
        d.Versions = [await StoreVersionAsync(sourcePath!, 1, null)];

        await documents.AddAsync(d);
        await audit.LogAsync("Create", Area, text.Format("Audit_DocumentCreated", d.Title, d.Current!.File.OriginalName), d.Id.ToString());
        return OperationResult<LegalDocument>.Ok(d);
    }

    public async Task<OperationResult> UpdateAsync(LegalDocument d)
    {
        if (!Can("edit")) return OperationResult.Fail(text.Get("Err_Forbidden"));

        // Both the direct lookup and GetAsync must succeed; the second applies the case visibility
        // rule.
        var existing = await documents.GetByIdAsync(d.Id);
        if (existing is null || await GetAsync(d.Id) is null)
            return OperationResult.Fail(text.Get("Err_NotFound"));
        // An archived document cannot be edited until RestoreAsync clears the flag.
        if (existing.IsArchived) return OperationResult.Fail(text.Get("Err_Archived"));

        Clean(d);
        // Passing existing lets an inactive type, archived case or archived client that is already
        // on the document stay. Choosing one of these anew fails.
        var errors = await ValidateAsync(d, existing);
        errors.AddRange(await ValidateCustomFieldsAsync(d, existing));
        if (errors.Count > 0) return OperationResult.Fail(errors.Distinct().ToArray());

        // Версии, шаблон, дата создания, архивация и удаление — не отсюда.
        d.Versions = existing.Versions;
        d.TemplateId = existing.TemplateId;
        d.CreatedAt = existing.CreatedAt;
        d.CreatedBy = existing.CreatedBy;
        d.IsArchived = existing.IsArchived;
        d.UpdatedAt = DateTime.Now;
        d.UpdatedBy = session.Current?.User.Id;

        // Changes are described before the write, comparing the stored document with the submitted
        // one after the server-owned fields were copied back.
        string changes = await describer.DescribeAsync(existing, d);
        await documents.UpdateAsync(d);
        await audit.LogAsync("Update", Area, text.Format("Audit_DocumentUpdated", d.Title, changes), d.Id.ToString());
        return OperationResult.Ok();
    }

    /// <summary>
    /// Новая версия добавляется без стирания истории: файл сохраняется отдельно,
    /// предыдущие версии остаются доступны по номеру.
    /// </summary>
    public async Task<OperationResult<DocumentVersion>> AddVersionAsync(Guid id, string? sourcePath, string? note)
    {
        if (!Can("edit")) return OperationResult<DocumentVersion>.Fail(text.Get("Err_Forbidden"));

        var d = await documents.GetByIdAsync(id);
        if (d is null || await GetAsync(id) is null) return OperationResult<DocumentVersion>.Fail(text.Get("Err_NotFound"));
        if (d.IsArchived) return OperationResult<DocumentVersion>.Fail(text.Get("Err_Archived"));

        var errors = ValidateFile(sourcePath);
        // A blank note is stored as null, and the length limit applies to the trimmed text.
        note = string.IsNullOrWhiteSpace(note) ? null : note.Trim();
        if (note?.Length > MaxTitle) errors.Add(text.Format("Err_NameTooLong", MaxTitle));
        if (errors.Count > 0) return OperationResult<DocumentVersion>.Fail(errors.ToArray());

        // The next number is the highest plus one, not the count plus one. Versions 1, 2 and 5
        // give 6, and an empty list gives 1.
        var version = await StoreVersionAsync(sourcePath!, d.Versions.Count == 0 ? 1 : d.Versions.Max(v => v.Number) + 1, note);
        d.Versions.Add(version);
        d.UpdatedAt = DateTime.Now;
        d.UpdatedBy = session.Current?.User.Id;

        await documents.UpdateAsync(d);
        await audit.LogAsync("Update", Area, text.Format("Audit_DocumentVersionAdded", d.Title, version.Number, version.File.OriginalName), d.Id.ToString());
        return OperationResult<DocumentVersion>.Ok(version);
    }

    /// <summary>Экспорт указанной версии во внешнее место — файл системы не перемещается.</summary>
    public async Task<OperationResult> ExportVersionAsync(Guid id, int versionNumber, string destinationPath)
    {
        // GetAsync below also requires view, and it throws rather than returning a result if that
        // is missing.
        if (!Can("view")) return OperationResult.Fail(text.Get("Err_Forbidden"));

        var entry = await GetAsync(id);
        var version = entry?.Document.Versions.FirstOrDefault(v => v.Number == versionNumber);
        if (entry is null || version is null) return OperationResult.Fail(text.Get("Err_NotFound"));
        // A null full path from the store means the stored file cannot be reached, which gets its
        // own error rather than Err_NotFound.
        if (store.GetFullPath(version.File) is null) return OperationResult.Fail(text.Get("Err_FileNotFound"));

        await store.ExportAsync(version.File, destinationPath);
        await audit.LogAsync("Export", Area, text.Format("Audit_DocumentExported", entry.Document.Title, versionNumber), id.ToString());
        return OperationResult.Ok();
    }

    public async Task<OperationResult> ArchiveAsync(Guid id, string? reason)
    {
        // Archiving and restoring are both governed by the delete permission.
        if (!Can("delete")) return OperationResult.Fail(text.Get("Err_Forbidden"));
        var d = await documents.GetByIdAsync(id);
        if (d is null || await GetAsync(id) is null) return OperationResult.Fail(text.Get("Err_NotFound"));
        // Archiving an already archived document succeeds with no change and no audit entry.
        if (d.IsArchived) return OperationResult.Ok();

        ArchiveRules.Archive(d, session.Current?.User.Id, reason);
        await documents.UpdateAsync(d);
        // A null reason is logged as an empty string.
        await audit.LogAsync("Archive", Area, text.Format("Audit_DocumentArchived", d.Title, reason ?? ""), d.Id.ToString());
        return OperationResult.Ok();
    }

    public async Task<OperationResult> RestoreAsync(Guid id)
    {
        if (!Can("delete")) return OperationResult.Fail(text.Get("Err_Forbidden"));
        var d = await documents.GetByIdAsync(id);
        if (d is null || await GetAsync(id) is null) return OperationResult.Fail(text.Get("Err_NotFound"));
        // Restoring a document that is not archived succeeds with no change and no audit entry.
        if (!d.IsArchived) return OperationResult.Ok();

        ArchiveRules.Restore(d);
        await documents.UpdateAsync(d);
        await audit.LogAsync("RestoreArchived", Area, text.Format("Audit_DocumentRestored", d.Title), d.Id.ToString());
        return OperationResult.Ok();
    }

    /// <summary>
    /// The file is saved through the store before the version object exists. If SaveAsync throws,
    /// callers never reach the repository write. With no session, the uploader id is null and the
    /// name is empty.
    /// </summary>
    async Task<DocumentVersion> StoreVersionAsync(string sourcePath, int number, string? note) => new()
    {
        Number = number,
        File = await store.SaveAsync(sourcePath, "", Area),
        Note = note,
        UploadedAt = DateTime.Now,
        UploadedBy = session.Current?.User.Id,
        UploadedByName = session.Current?.User.FullName ?? ""
    };

    /// <summary>
    /// Returns at most one error. The size limit is 200 × 1024 × 1024 = 209,715,200 bytes.
    /// </summary>
    List<string> ValidateFile(string? path)
    {
        var errors = new List<string>();
        if (string.IsNullOrWhiteSpace(path)) errors.Add(text.Get("Err_FileRequired"));
        else if (!File.Exists(path)) errors.Add(text.Get("Err_FileNotFound"));
        else if (new FileInfo(path).Length > 200L * 1024 * 1024) errors.Add(text.Get("Err_FileTooLarge"));
        return errors;
    }

    /// <summary>
    /// A default Date becomes today; any other Date loses its time part, so 14:30 on a day becomes
    /// midnight of that day.
    /// </summary>
    static void Clean(LegalDocument d)
    {
        d.Title = d.Title?.Trim() ?? "";
        d.Description = string.IsNullOrWhiteSpace(d.Description) ? null : d.Description.Trim();
        d.Date = d.Date == default ? DateTime.Today : d.Date.Date;
    }

    /// <summary>
    /// Besides checking, this mutates d: for a document linked to a case, ClientId is replaced by
    /// the case's client, so any client the caller chose is ignored.
    /// </summary>
    async Task<List<string>> ValidateAsync(LegalDocument d, LegalDocument? existing)
    {
        var errors = new List<string>();

        if (d.Title.Length == 0) errors.Add(text.Get("Err_TitleRequired"));
        if (d.Title.Length > MaxTitle) errors.Add(text.Format("Err_NameTooLong", MaxTitle));
        if (d.Description?.Length > 4000) errors.Add(text.Format("Err_NameTooLong", 4000));

        if (d.TypeId is Guid typeId)
        {
            var item = await lookups.GetItemAsync("DocumentTypes", typeId);
            if (item is null) errors.Add(text.Get("Err_NotFound"));
            else if (!item.IsActive && existing?.TypeId != typeId) errors.Add(text.Get("Err_ValueDisabled"));
        }

        if (d.CaseId is Guid caseId)
        {
            var c = await cases.GetByIdAsync(caseId);
            // A missing case and an inaccessible case both report Err_CaseRequired, so the message
            // does not show whether the case exists.
            if (c is null || !await access.CanAccessAsync(c)) errors.Add(text.Get("Err_CaseRequired"));
            else
            {
                if (c.IsArchived && existing?.CaseId != caseId)
                    errors.Add(text.Get("Err_CaseArchived"));
                d.ClientId = c.ClientId;
            }
        }
        else if (d.ClientId is Guid clientId)
        {
            // The client is checked only when there is no case, because otherwise the case's
            // client was taken above.
            var client = await clients.GetByIdAsync(clientId);
            if (client is null) errors.Add(text.Get("Err_NotFound"));
            else if (client.IsArchived && existing?.ClientId != clientId)
                errors.Add(text.Get("Err_ClientArchived"));
        }

        return errors;
    }

    /// <summary>
    /// Mutates d.CustomFields before validating. Values of inactive definitions are reset to the
    /// stored ones or removed, keys that match no definition are dropped, and only active
    /// definitions are validated. If stored inactive field X is "a" and the caller sends "b", X
    /// goes back to "a".
    /// </summary>
    async Task<IReadOnlyList<string>> ValidateCustomFieldsAsync(LegalDocument d, LegalDocument? existing)
    {
        var all = await customFields.GetDefinitionsAsync("documents", true);

        // Отключённые поля сохраняют прежние значения и не могут быть изменены.
        d.CustomFields ??= [];
        foreach (var f in all.Where(x => !x.IsActive))
        {
            string id = f.Id.ToString();
            if (existing?.CustomFields.TryGetValue(id, out var old) == true) d.CustomFields[id] = old!;
            else d.CustomFields.Remove(id);
        }
        // ToList copies the keys first so that removing entries does not change the dictionary
        // while it is being enumerated.
        foreach (var key in d.CustomFields.Keys.Where(k => all.All(x => x.Id.ToString() != k)).ToList())
            d.CustomFields.Remove(key);

        return customFields.ValidateValues(all.Where(f => f.IsActive), d.CustomFields);
    }
}
