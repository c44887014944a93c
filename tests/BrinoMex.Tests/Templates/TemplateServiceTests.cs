/*
 * Templates through the program's services: upload and edit (Word only, unknown placeholders,
 * duplicate names), archive, restore and delete, and a document generated for a case or a client
 * with its placeholders filled from the office, the client and the case.
 */
using BrinoMex.Core.Cases;
using BrinoMex.Core.Clients;
using BrinoMex.Core.Configuration;
using BrinoMex.Core.Files;
using BrinoMex.Core.Office;
using BrinoMex.Core.Templates;
using BrinoMex.Tests.Support;

namespace BrinoMex.Tests.Templates;

/// <summary>
/// Exercises ITemplateService on a TestHost signed in as the administrator, with Word files built
/// by Docx.Write under the data root. Templates are created from a file path and can later be
/// replaced by another file, and their unknown placeholders are recomputed each time. Archiving has
/// to come before deletion, and deletion also removes the stored file. Generation needs a case or a
/// client, fills placeholders from the office profile, the client and the case, and reports the
/// ones it could not fill.
/// </summary>
public class TemplateServiceTests
{
    [Fact]
    public async Task Upload_IsWordOnly_ReportsUnknownPlaceholders_RefusesDuplicateName_Edits()
    {
        using var host = new TestHost();
        await host.SignInAdminAsync();
        var templates = host.Get<ITemplateService>();
        // The client-name placeholder is split across two runs, and "unknown" sits beside it in
        // the second run.
        var file = Docx.Write(Path.Combine(host.Paths.Root, "notice.docx"), ["{{اسم_", "العميل}} {{unknown}}"]);
        // The file has a .docx name but plain-text content, and the .txt file below holds a valid
        // placeholder. Both are refused with the same key, so the check covers both the extension
        // and the contents.
        var fake = Path.Combine(host.Paths.Root, "fake.docx");
        File.WriteAllText(fake, "not a Word file");
        var text = Path.Combine(host.Paths.Root, "notice.txt");
        File.WriteAllText(text, "{{اسم_العميل}}");

        Assert.Equal(["Err_TemplateDocxOnly"], (await templates.CreateAsync(new DocumentTemplate { Name = "Notice" }, fake)).Errors);
        Assert.Equal(["Err_TemplateDocxOnly"], (await templates.CreateAsync(new DocumentTemplate { Name = "Notice" }, text)).Errors);
        // The name is saved trimmed, and the duplicate check below matches "NOTICE" against it
        // regardless of case.
        var created = await templates.CreateAsync(new DocumentTemplate { Name = " Notice " }, file);
        Assert.True(created.Success, created.ErrorText);
        Assert.Equal("Notice", created.Value.Name);
        // Only "unknown" is reported, so the split client-name placeholder was recognised as
        // known.
        Assert.Equal(["unknown"], await templates.GetUnknownPlaceholdersAsync(created.Value.Id));
        Assert.Equal(["Err_TemplateNameDuplicate"], (await templates.CreateAsync(new DocumentTemplate { Name = "NOTICE" }, file)).Errors);

        var edit = (await templates.GetAsync(created.Value.Id))!;
        edit.Name = "Warning notice";
        var clean = Docx.Write(Path.Combine(host.Paths.Root, "clean.docx"), ["{{رقم_القضية}}"]);
        // Passing a new file replaces the template's Word file, and the unknown list is recomputed
        // from it as empty.
        Assert.True((await templates.UpdateAsync(edit, clean)).Success);
        Assert.Empty(await templates.GetUnknownPlaceholdersAsync(edit.Id));
        Assert.Equal(["Warning notice"], (await templates.SearchAsync("warning", false)).Select(t => t.Name));
    }

    [Fact]
    public async Task Template_IsDeletedOnlyOnceArchived_AndRestores()
    {
        using var host = new TestHost();
        await host.SignInAdminAsync();
        var templates = host.Get<ITemplateService>();
        var file = Docx.Write(Path.Combine(host.Paths.Root, "t.docx"), ["{{اسم_المكتب}}"]);
        var t = (await templates.CreateAsync(new DocumentTemplate { Name = "Letter" }, file)).Value;

        Assert.Equal(["Err_TemplateDeleteNotArchived"], (await templates.DeleteAsync(t.Id)).Errors);
        Assert.True((await templates.ArchiveAsync(t.Id, "old")).Success);
        Assert.Empty(await templates.SearchAsync(null, false));
        Assert.True((await templates.RestoreAsync(t.Id)).Success);
        Assert.Single(await templates.SearchAsync(null, false));

        await templates.ArchiveAsync(t.Id, null);
        Assert.True((await templates.DeleteAsync(t.Id)).Success);
        Assert.Null(await templates.GetAsync(t.Id));
        // Deleting also removes the stored file: its path no longer resolves.
        Assert.Null(host.Get<IAttachmentStore>().GetFullPath(t.File));
    }

    [Fact]
    public async Task Generate_FillsFromOfficeClientAndCase_FilesTheDocument()
    {
        using var host = new TestHost();
        await host.SignInAdminAsync();
        var office = host.Get<IOfficeProfileService>();
        // Current is read only after LoadAsync, and the office name is saved so that it can fill
        // the office-name placeholder.
        await office.LoadAsync();
        var profile = office.Current;
        profile.NameAr = "مكتب العدل";
        Assert.True((await office.SaveAsync(profile)).Success);
        var (client, @case) = await NewCaseAsync(host, "سالم أحمد", "Unpaid rent");
        var templates = host.Get<ITemplateService>();
        var file = Docx.Write(Path.Combine(host.Paths.Root, "t.docx"),
            ["{{اسم_المكتب}}"], ["{{اسم_", "العميل}} / {{رقم_القضية}}"], ["{{later}}"]);
        var t = (await templates.CreateAsync(new DocumentTemplate { Name = "Claim" }, file)).Value;

        // Given only a case, the document takes the client from that case. Its title becomes the
        // template name, a dash and the case number, because no title was passed.
        var forCase = await templates.GenerateAsync(t.Id, @case.Id, null, null);
        Assert.True(forCase.Success, forCase.ErrorText);
        var doc = forCase.Value.Document;
        Assert.Equal((@case.Id, client.Id, t.Id), (doc.CaseId, doc.ClientId, doc.TemplateId));
        Assert.Equal($"Claim — {@case.Number}", doc.Title);
        // "later" has no value, so it is reported and left in the output as literal text.
        Assert.Equal(["later"], forCase.Value.UnknownPlaceholders);
        var stored = host.Get<IAttachmentStore>().GetFullPath(doc.Current!.File)!;
        Assert.Equal(["مكتب العدل", $"سالم أحمد / {@case.Number}", "{{later}}"], Docx.Read(stored));

        // Without a case, the case-number placeholder is filled with an empty string, which leaves
        // "سالم أحمد / " in the second paragraph.
        var forClient = await templates.GenerateAsync(t.Id, null, client.Id, "Letter");
        Assert.True(forClient.Success, forClient.ErrorText);
        Assert.Null(forClient.Value.Document.CaseId);
        Assert.Equal("سالم أحمد / ", Docx.Read(host.Get<IAttachmentStore>().GetFullPath(forClient.Value.Document.Current!.File)!)[1]);
        // A call with neither a case nor a client fails with Err_GenerateTargetRequired.
        Assert.Equal(["Err_GenerateTargetRequired"], (await templates.GenerateAsync(t.Id, null, null, null)).Errors);
    }

    /// <summary>A client and a case of the first case type and status, through their services.</summary>
    internal static async Task<(Client, Case)> NewCaseAsync(TestHost host, string clientName, string subject)
    {
        var client = await host.Get<IClientService>().CreateAsync(new Client { NameAr = clientName, Mobile = "55512345" });
        Assert.True(client.Success, client.ErrorText);
        var lookups = host.Get<ILookupService>();
        // The type and status are the first items each lookup returns, so the case is built only
        // from seeded lookups.
        var created = await host.Get<ICaseService>().CreateAsync(new Case
        {
            Subject = subject, ClientId = client.Value.Id,
            TypeId = (await lookups.GetItemsAsync("CaseTypes"))[0].Id,
            StatusId = (await lookups.GetItemsAsync("CaseStatuses"))[0].Id,
        });
        Assert.True(created.Success, created.ErrorText);
        return (client.Value, created.Value);
    }
}
