/*
 * Keeps a catalogue of Word (.docx) templates and turns one of them into a filed document. Create
 * and update first normalise and validate the record and its file. Only then do they copy the file
 * into the attachment store, save the record and write an audit entry. Archive, restore and delete
 * move a template through its life, and deletion is allowed only once it is archived.
 * GenerateAsync resolves the target case or client and builds a placeholder-to-value map through
 * BuildValuesAsync. It renders the template into a throwaway temp folder and hands the result to
 * the document service.
 */
using BrinoMex.Core.Abstractions;
using BrinoMex.Core.Audit;
using BrinoMex.Core.Cases;
using BrinoMex.Core.Clients;
using BrinoMex.Core.Common;
using BrinoMex.Core.Configuration;
using BrinoMex.Core.Documents;
using BrinoMex.Core.Files;
using BrinoMex.Core.Office;
using BrinoMex.Core.Security;
using BrinoMex.Core.Sessions;
using BrinoMex.Core.Staff;

namespace BrinoMex.Core.Templates;

public sealed class TemplateService(
    IRepository<DocumentTemplate> templates, IRepository<BrinoMex.Core.Cases.Case> cases,
    IRepository<BrinoMex.Core.Clients.Client> clients, IRepository<BrinoMex.Core.Sessions.CourtSession> sessions,
    IRepository<StaffMember> staff, IAttachmentStore store, ITemplateRenderer renderer,
    IDocumentService documents, ILookupService lookups, ICaseAccessPolicy access,
    ISensitiveDataPolicy sensitive, IOfficeProfileService office, IAuthorizationService authz,
    IUserSession session, AuditChangeDescriber describer, IAuditService audit, ITextProvider text) : ITemplateService
{
    /// <summary>
    /// Serves both as the audit area name and as the store directory that template files are copied
    /// into.
    /// </summary>
    private const string Area = "Templates";

    /// <summary>أقصى طول لاسم القالب.</summary>
    public const int MaxName = 200;

    /// <summary>
    /// Every check is against the "templates" resource. Require throws for the read paths, while
    /// the mutating methods call Can and return a failed result instead.
    /// </summary>
    private bool Can(string action) => authz.Can("templates", action);

    private void Require(string action)
    {
        if (!Can(action)) throw new PermissionDeniedException(text.Get("Err_Forbidden"));
    }

    /// <summary>
    /// A blank or null search matches everything. Otherwise the trimmed text must appear,
    /// case-insensitively, in the name or the optional description.
    /// </summary>
    public async Task<IReadOnlyList<DocumentTemplate>> SearchAsync(string? search, bool includeArchived)
    {
        Require("view");
        var s = search?.Trim() ?? "";
        return (await templates.GetAllAsync())
            .Where(t => includeArchived || !t.IsArchived)
            .Where(t => s.Length == 0 || t.Name.Contains(s, StringComparison.OrdinalIgnoreCase)
                || (t.Description?.Contains(s, StringComparison.OrdinalIgnoreCase) ?? false))
            .OrderBy(t => t.Name).ToList();
    }

    public async Task<DocumentTemplate?> GetAsync(Guid id)
    {
        Require("view");
        return await templates.GetByIdAsync(id);
    }

    /// <summary>
    /// Clean must run before ValidateAsync, because the name checks and the duplicate check read
    /// the trimmed name. Record and file errors are gathered together so the caller sees all of
    /// them at once. The file is copied into the store only after validation passes, so a rejected
    /// create leaves nothing behind.
    /// </summary>
    public async Task<OperationResult<DocumentTemplate>> CreateAsync(DocumentTemplate t, string sourcePath)
    {
        if (!Can("create")) return OperationResult<DocumentTemplate>.Fail(text.Get("Err_Forbidden"));
        Clean(t);
        var errors = await ValidateAsync(t, null);
        errors.AddRange(ValidateWordFile(sourcePath));
        if (errors.Count > 0) return OperationResult<DocumentTemplate>.Fail(errors.ToArray());

        // Any Id supplied by the caller is replaced, so the record always gets a fresh identity.
        t.Id = Guid.NewGuid();
        // نسخة من الملف داخل مجلد التطبيق — فلا يضيع القالب إن حُذف الملف الأصلي.
        t.File = await store.SaveAsync(sourcePath, "", Area);
        t.CreatedAt = DateTime.Now;
        t.CreatedBy = session.Current?.User.Id;
        t.IsArchived = false;
        await templates.AddAsync(t);
        await audit.LogAsync(AuditActions.Create, Area,
            text.Format("Audit_TemplateCreated", t.Name), t.Id.ToString());
        return OperationResult<DocumentTemplate>.Ok(t);
    }

    /// <param name="newFilePath">
    /// مسار ملف .docx جديد — أو null لإبقاء الملف الحالي. الاستبدال لا يغيّر هوية
    /// القالب ولا القضايا التي اعتمدته: المعرّف ثابت ما دام القالب هو هو.
    /// </param>
    public async Task<OperationResult> UpdateAsync(DocumentTemplate t, string? newFilePath)
    {
        if (!Can("edit")) return OperationResult.Fail(text.Get("Err_Forbidden"));
        // The stored copy supplies the creation stamps, the current file and the "before" side of
        // the change description; the caller's object then replaces it wholesale.
        var existing = await templates.GetByIdAsync(t.Id);
        if (existing is null) return OperationResult.Fail(text.Get("Err_NotFound"));
        // An archived template must be restored before it can be edited.
        if (existing.IsArchived) return OperationResult.Fail(text.Get("Err_Archived"));
        Clean(t);
        // Passing the existing record lets a document type that has since been disabled stay on
        // this template, provided it is unchanged.
        var errors = await ValidateAsync(t, existing);
        if (newFilePath is not null) errors.AddRange(ValidateWordFile(newFilePath));
        if (errors.Count > 0) return OperationResult.Fail(errors.ToArray());

        // A new file is copied as a new stored entry. The previously stored file is not removed by
        // this method.
        t.File = newFilePath is null ? existing.File : await store.SaveAsync(newFilePath, "", Area);
        t.CreatedAt = existing.CreatedAt; t.CreatedBy = existing.CreatedBy;
        t.IsArchived = existing.IsArchived;
        t.UpdatedAt = DateTime.Now; t.UpdatedBy = session.Current?.User.Id;
        // The describer compares old and new before the save. The file-replacement note is joined
        // to its output with " · ", or stands alone when the description is empty.
        var changes = await describer.DescribeAsync(existing, t);
        if (newFilePath is not null)
            changes = string.IsNullOrEmpty(changes) ? text.Get("Audit_TemplateFileReplaced")
                : changes + " · " + text.Get("Audit_TemplateFileReplaced");
        await templates.UpdateAsync(t);
        await audit.LogAsync(AuditActions.Update, Area,
            text.Format("Audit_TemplateUpdated", t.Name, changes), t.Id.ToString());
        return OperationResult.Ok();
    }

    /// <summary>
    /// Archiving, restoring and deleting are all gated by the "delete" permission. A template that
    /// is already archived returns success with no second audit entry.
    /// </summary>
    public async Task<OperationResult> ArchiveAsync(Guid id, string? reason)
    {
        if (!Can("delete")) return OperationResult.Fail(text.Get("Err_Forbidden"));
        var t = await templates.GetByIdAsync(id);
        if (t is null) return OperationResult.Fail(text.Get("Err_NotFound"));
        if (t.IsArchived) return OperationResult.Ok();
        ArchiveRules.Archive(t, session.Current?.User.Id, reason);
        await templates.UpdateAsync(t);
        await audit.LogAsync(AuditActions.Archive, Area,
            text.Format("Audit_TemplateArchived", t.Name, reason ?? ""), t.Id.ToString());
        return OperationResult.Ok();
    }

    public async Task<OperationResult> RestoreAsync(Guid id)
    {
        if (!Can("delete")) return OperationResult.Fail(text.Get("Err_Forbidden"));
        var t = await templates.GetByIdAsync(id);
        if (t is null) return OperationResult.Fail(text.Get("Err_NotFound"));
        // Restoring a template that is not archived is a no-op success, with no audit entry.
        if (!t.IsArchived) return OperationResult.Ok();
        ArchiveRules.Restore(t);
        await templates.UpdateAsync(t);
        await audit.LogAsync(AuditActions.RestoreArchived, Area,
            text.Format("Audit_TemplateRestored", t.Name), t.Id.ToString());
        return OperationResult.Ok();
    }

    public async Task<OperationResult> DeleteAsync(Guid id)
    {
        if (!Can("delete")) return OperationResult.Fail(text.Get("Err_Forbidden"));
        var t = await templates.GetByIdAsync(id);
        if (t is null) return OperationResult.Fail(text.Get("Err_NotFound"));
        // لا يُسمح بحذف سجل حيّ: الحذف للقالب المؤرشف فقط.
        if (!t.IsArchived) return OperationResult.Fail(text.Get("Err_TemplateDeleteNotArchived"));
        await templates.DeleteAsync(t.Id);
        // The record is already gone at this point. A locked or missing file raises an IO or
        // access error, which is swallowed so it cannot undo a deletion that has completed, and
        // the audit entry still names the original file.
        try { store.DeleteTemplateFile(t.File); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        await audit.LogAsync(AuditActions.Delete, Area,
            text.Format("Audit_TemplateDeleted", t.Name, t.File.OriginalName), t.Id.ToString());
        return OperationResult.Ok();
    }

    /// <summary>
    /// Returns the placeholders found in the stored file that are not keys in
    /// TemplateVariables.All, each reported once. A missing template or a missing file yields an
    /// empty list.
    /// </summary>
    public async Task<IReadOnlyList<string>> GetUnknownPlaceholdersAsync(Guid id)
    {
        Require("view");
        var t = await templates.GetByIdAsync(id);
        var path = t is null ? null : store.GetFullPath(t.File);
        if (path is null) return [];
        var known = TemplateVariables.All.Select(v => v.Key).ToHashSet();
        return renderer.FindPlaceholders(path).Where(p => !known.Contains(p)).Distinct().ToList();
    }

    public async Task<OperationResult<GeneratedDocument>> GenerateAsync(
        Guid templateId, Guid? caseId, Guid? clientId, string? title)
    {
        // Generation needs both template view rights and document create rights.
        if (!Can("view") || !authz.Can("documents", "create"))
            return OperationResult<GeneratedDocument>.Fail(text.Get("Err_Forbidden"));
        var t = await templates.GetByIdAsync(templateId);
        // An archived template is reported as not found, so it cannot be used to generate
        // documents.
        if (t is null || t.IsArchived) return OperationResult<GeneratedDocument>.Fail(text.Get("Err_NotFound"));
        var source = store.GetFullPath(t.File);
        if (source is null) return OperationResult<GeneratedDocument>.Fail(text.Get("Err_FileNotFound"));

        BrinoMex.Core.Cases.Case? c = null;
        // When a case is given, its own client replaces any clientId the caller passed. A case the
        // user may not access fails the same way as a missing one.
        if (caseId is not null)
        {
            c = await cases.GetByIdAsync(caseId.Value);
            if (c is null || !await access.CanAccessAsync(c))
                return OperationResult<GeneratedDocument>.Fail(text.Get("Err_CaseRequired"));
            // الموكّل لا يُختار: يُستدل عليه من القضية، فلا يتهيّأ بناء المستند لغير موكّلها.
            clientId = c.ClientId;
        }
        var client = clientId is null ? null : await clients.GetByIdAsync(clientId.Value);
        // With neither a case nor a client resolved, there is nothing to file the document on.
        if (client is null) return OperationResult<GeneratedDocument>.Fail(text.Get("Err_GenerateTargetRequired"));

        var values = await BuildValuesAsync(client, c);
        // ملفات مؤقّتة تُحذف بعد التسجيل — لا تترك أثراً خلفها.
        var dir = Path.Combine(Path.GetTempPath(), "BRINOMEX", "generate", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        // The default title is the template name followed by the case number, or by the client's
        // Arabic name when no case is given.
        var docTitle = string.IsNullOrWhiteSpace(title) ? $"{t.Name} — {(c is not null ? c.Number : client.NameAr)}" : title.Trim();
        // Characters that are invalid in file names are dropped; for example "A/B Notice" becomes
        // "AB Notice". The result is cut to 120 characters, and an empty result falls back to
        // "document.docx".
        var safe = string.Concat(docTitle.Split(Path.GetInvalidFileNameChars())).Trim();
        var target = Path.Combine(dir, (safe.Length == 0 ? "document" : safe[..Math.Min(safe.Length, 120)]) + ".docx");
        try
        {
            // Render returns the placeholders it could not fill, and these are passed back in
            // GeneratedDocument so the caller can report them.
            var unknown = renderer.Render(source, target, values);
            // التسجيل يمر عبر خدمة المستندات كي تُنفّذ كل شروطها.
            var created = await documents.CreateAsync(new LegalDocument
            {
                Title = docTitle, TypeId = t.TypeId,
                CaseId = c?.Id, ClientId = client.Id,
                Date = DateTime.Today, TemplateId = t.Id
            }, target);
            // When the document service fails, its errors pass through unchanged and no template
            // audit entry is written.
            if (!created.Success) return OperationResult<GeneratedDocument>.Fail(created.Errors.ToArray());
            await audit.LogAsync(AuditActions.Create, Area,
                text.Format("Audit_TemplateGenerated", t.Name, docTitle), created.Value.Id.ToString());
            return OperationResult<GeneratedDocument>.Ok(new GeneratedDocument(created.Value, unknown));
        }
        finally
        {
            // This also runs when Render or CreateAsync throws. Errors while deleting the folder
            // are swallowed so that cleanup never masks the real outcome.
            try { Directory.Delete(dir, recursive: true); }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Office and client keys are always present. Every case-group key is first set to "" and is
    /// filled only when a case is given, so case placeholders in a client-only document render
    /// blank.
    /// </summary>
    private async Task<Dictionary<string, string>> BuildValuesAsync(
        BrinoMex.Core.Clients.Client client, BrinoMex.Core.Cases.Case? c)
    {
        var profile = office.Current;
        // Office phone and mobile are joined with " / " after dropping blanks; phone "123" with no
        // mobile gives "123". Civil ID and commercial registration go through the sensitive-data
        // policy, and a null result becomes "".
        var values = new Dictionary<string, string>
        {
            ["اسم_المكتب"] = profile.NameAr,
            ["اسم_المكتب_بالإنجليزية"] = profile.NameEn,
            ["عنوان_المكتب"] = profile.Address,
            ["هاتف_المكتب"] = string.Join(" / ", new[] { profile.Phone, profile.Mobile }.Where(x => !string.IsNullOrWhiteSpace(x))),
            ["بريد_المكتب"] = profile.Email,
            ["تاريخ_اليوم"] = DateTime.Today.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture),

            ["اسم_العميل"] = client.NameAr,
            ["اسم_العميل_بالإنجليزية"] = client.NameEn,
            ["رقم_العميل"] = client.Number,
            ["الرقم_المدني"] = sensitive.Present(client.CivilId) ?? "",
            ["رقم_السجل_التجاري"] = sensitive.Present(client.CommercialRegistration) ?? "",
            ["جنسية_العميل"] = client.Nationality ?? "",
            ["جوال_العميل"] = client.Mobile ?? client.Phone ?? "",
            ["بريد_العميل"] = client.Email ?? "",
            ["عنوان_العميل"] = client.Address ?? "",
            ["ممثل_العميل"] = string.Join(" — ", new[] { client.RepresentativeName, client.RepresentativeCapacity }.Where(x => !string.IsNullOrWhiteSpace(x))),
        };
        // متغيّرات القضية تبدأ فارغة — ولا تُملأ إلا لقضية معروفة.
        foreach (var v in TemplateVariables.All.Where(x => x.Group == TemplateVariableGroup.Case))
            values[v.Key] = "";
        if (c is not null)
        {
            // A null id or a lookup item that cannot be found gives "", never null.
            async Task<string> nameOf(string list, Guid? id) =>
                id is null ? "" : (await lookups.GetItemAsync(list, id.Value))?.NameAr ?? "";
            var stage = c.CurrentStage;
            // A case with no responsible lawyer, or with a staff id that does not resolve, gets an
            // empty lawyer name.
            var lawyer = c.ResponsibleLawyerId is { } lid
                ? (await staff.GetByIdAsync(lid))?.NameAr ?? "" : "";
            // أقرب جلسة مقبلة غير مؤرشفة — وقضية بلا جلسة مقبلة تبقى قيمتها فارغة.
            var now = DateTime.Now;
            // A single "now" is used for every session, so all of them are judged against the same
            // instant. The earliest upcoming session wins.
            var next = (await sessions.FindAsync(s => s.CaseId == c.Id))
                .Where(s => !s.IsArchived && s.StatusAt(now) == SessionStatus.Upcoming)
                .OrderBy(s => s.Date).FirstOrDefault();
            values["رقم_القضية"] = c.Number;
            values["موضوع_القضية"] = c.Subject;
            values["نوع_القضية"] = await nameOf("CaseTypes", c.TypeId);
            values["حالة_القضية"] = await nameOf("CaseStatuses", c.StatusId);
            values["صفة_العميل"] = await nameOf("PartyRoles", c.ClientRoleId);
            values["المحامي_المسؤول"] = lawyer;
            // Opponents are joined with the Arabic comma, and a case with none gives "".
            values["الخصوم"] = string.Join("، ", c.Opponents.Select(o => o.Name));
            // With no current stage, the degree, court, circuit and automated number all come out
            // as "".
            values["درجة_التقاضي"] = await nameOf("LitigationDegrees", stage?.DegreeId);
            values["المحكمة"] = await nameOf("Courts", stage?.CourtId);
            values["الدائرة"] = await nameOf("Circuits", stage?.CircuitId);
            values["الرقم_الآلي"] = stage?.AutomatedNumber ?? "";
            // The amount gets three decimals and invariant grouping: 1234.5 becomes "1,234.500". A
            // null amount gives "".
            values["قيمة_المطالبة"] = c.ClaimAmount?.ToString("#,0.000", System.Globalization.CultureInfo.InvariantCulture) ?? "";
            values["تاريخ_فتح_الملف"] = c.OpenDate.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture);
            values["الجلسة_القادمة"] = next?.Date.ToString("dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture) ?? "";
        }
        return values;
    }

    /// <summary>
    /// The checks go from cheapest to costliest, and each failure returns at once with a single
    /// error. That way the renderer only opens a file that exists, ends in .docx and is within the
    /// size limit.
    /// </summary>
    private List<string> ValidateWordFile(string path)
    {
        var errors = new List<string>();
        if (string.IsNullOrWhiteSpace(path)) { errors.Add(text.Get("Err_FileRequired")); return errors; }
        if (!File.Exists(path)) { errors.Add(text.Get("Err_FileNotFound")); return errors; }
        if (!string.Equals(Path.GetExtension(path), ".docx", StringComparison.OrdinalIgnoreCase))
        { errors.Add(text.Get("Err_TemplateDocxOnly")); return errors; }
        // The limit is 200 × 1024 × 1024 = 209,715,200 bytes, so a 210,000,000-byte file is
        // rejected.
        if (new FileInfo(path).Length > 200L * 1024 * 1024)
        { errors.Add(text.Get("Err_FileTooLarge")); return errors; }
        // محرك القوالب يفتح الملف فعلاً — فلا يُقبل ملف يحمل امتداد .docx ولا يُفتح.
        var problem = renderer.Validate(path);
        // The renderer returns a text key rather than a message, and it is resolved through the
        // text provider.
        if (problem is not null) errors.Add(text.Get(problem));
        return errors;
    }

    private static void Clean(DocumentTemplate t)
    {
        // A null name becomes "" so that the length checks in ValidateAsync cannot throw. A
        // description that is blank or only whitespace is stored as null.
        t.Name = t.Name?.Trim() ?? "";
        t.Description = string.IsNullOrWhiteSpace(t.Description) ? null : t.Description.Trim();
    }

    /// <summary>
    /// existing is null on create. On update it is the stored record, used only to excuse a
    /// disabled type that is unchanged.
    /// </summary>
    private async Task<List<string>> ValidateAsync(DocumentTemplate t, DocumentTemplate? existing)
    {
        var errors = new List<string>();
        if (t.Name.Length == 0) errors.Add(text.Get("Err_NameRequired"));
        if (t.Name.Length > MaxName) errors.Add(text.Format("Err_NameTooLong", MaxName));
        if (t.Description?.Length > 4000) errors.Add(text.Format("Err_NameTooLong", 4000));
        // The document type is optional. An id that is not in the DocumentTypes list fails as not
        // found.
        if (t.TypeId is { } typeId)
        {
            var item = await lookups.GetItemAsync(LookupKeys.DocumentTypes, typeId);
            if (item is null) errors.Add(text.Get("Err_NotFound"));
            // قيمة معطّلة لا تُسند لقالب جديد — وتُغتفر إن كانت محفوظة على السجل نفسه.
            else if (!item.IsActive && existing?.TypeId != typeId)
                errors.Add(text.Get("Err_ValueDisabled"));
        }
        // لا قالبان غير مؤرشفين يحملان الاسم نفسه.
        var all = await templates.GetAllAsync();
        // The record itself is excluded, so an update that keeps its name passes. Archived
        // templates do not block reuse of a name. The comparison ignores case, so "Lease" and
        // "LEASE" clash.
        if (all.Any(x => x.Id != t.Id && !x.IsArchived
                         && string.Equals(x.Name, t.Name, StringComparison.OrdinalIgnoreCase)))
            errors.Add(text.Get("Err_TemplateNameDuplicate"));
        return errors;
    }
}
