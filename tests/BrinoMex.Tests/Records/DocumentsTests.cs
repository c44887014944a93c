/*
 * Document jobs through the services as AddBrinoMexCore joins them, with small temporary files in
 * the attachment store: a document added with its file as version 1, a new version, a
 * version's copy saved to a chosen path, archived and restored, the list search,
 * and the rules they rest on: title, file, archived case, and cases the user may not see.
 */
using BrinoMex.Core.Cases;
using BrinoMex.Core.Documents;
using BrinoMex.Core.Files;
using static BrinoMex.Tests.Records.RecordsSeed;

namespace BrinoMex.Tests.Records;

/// <summary>
/// Each test supplies its files through TempFile, which writes them beside the data root, outside
/// the attachment store, before the service takes them.
/// </summary>
public class DocumentsTests
{
    [Fact]
    public async Task Add_StoresTheFileAsVersionOne_ClientFollowsTheCase()
    {
        using var h = await StartAsync();
        var client = await h.ClientAsync();
        var c = await h.CaseAsync(client.Id);

        // The title is stored trimmed, and no client is given: the stored document is expected to
        // carry the case's client.
        var d = Ok(await h.Get<IDocumentService>().CreateAsync(new LegalDocument
        {
            Title = " صحيفة الدعوى ", CaseId = c.Id, TypeId = await h.LookupAsync("DocumentTypes", "statement_of_claim"),
        }, h.TempFile("claim.txt", "نص الصحيفة")));

        // A new document holds exactly one version, numbered 1, whose original name is the source
        // file's name.
        var version = Assert.Single(d.Versions);
        Assert.Equal((1, "claim.txt"), (version.Number, version.File.OriginalName));
        Assert.Equal("نص الصحيفة", File.ReadAllText(h.Get<IAttachmentStore>().GetFullPath(version.File)));
        var stored = (await h.Get<IDocumentService>().GetAsync(d.Id))!.Document;
        Assert.Equal(("صحيفة الدعوى", client.Id), (stored.Title, stored.ClientId));
    }

    [Fact]
    public async Task Add_RefusesMissingTitleAndFile_ArchivedCase()
    {
        using var h = await StartAsync();
        var documents = h.Get<IDocumentService>();
        var c = await h.CaseAsync((await h.ClientAsync()).Id);
        Assert.True((await h.Get<ICaseService>().ArchiveAsync(c.Id, null)).Success);

        // An empty path counts as no file, and the case was archived above, so three errors come
        // back together.
        Fails(await documents.CreateAsync(new LegalDocument { Title = " ", CaseId = c.Id }, ""),
            "Err_TitleRequired", "Err_FileRequired", "Err_CaseArchived");
        // Without a case, a path that does not exist is refused as not found rather than as
        // missing.
        Fails(await documents.CreateAsync(new LegalDocument { Title = "ملف" }, Path.Combine(h.Paths.Root, "no-such.pdf")),
            "Err_FileNotFound");
    }

    [Fact]
    public async Task AddVersion_NumbersTheNextVersion_AndKeepsTheEarlierOne()
    {
        using var h = await StartAsync();
        var documents = h.Get<IDocumentService>();
        var d = Ok(await documents.CreateAsync(new LegalDocument { Title = "مذكرة" }, h.TempFile("v1.txt", "one")));

        // The next version is numbered 2 and its note is stored trimmed.
        var v2 = Ok(await documents.AddVersionAsync(d.Id, h.TempFile("v2.txt", "two"), " بعد التعديل "));
        Assert.Equal((2, "بعد التعديل"), (v2.Number, v2.Note));
        var stored = (await documents.GetAsync(d.Id))!.Document;
        // Earlier versions stay in the list, and Current is the newest one.
        Assert.Equal([1, 2], stored.Versions.Select(v => v.Number));
        Assert.Equal("v2.txt", stored.Current!.File.OriginalName);
        // A null path is refused in the same way as the empty path in the create test.
        Fails(await documents.AddVersionAsync(d.Id, null!, null), "Err_FileRequired");
    }

    [Fact]
    public async Task ExportVersion_WritesThatVersionsCopy()
    {
        using var h = await StartAsync();
        var documents = h.Get<IDocumentService>();
        var d = Ok(await documents.CreateAsync(new LegalDocument { Title = "عقد" }, h.TempFile("v1.txt", "first")));
        Ok(await documents.AddVersionAsync(d.Id, h.TempFile("v2.txt", "second"), null));
        // The copy goes beside the data root, outside the attachment store.
        var target = Path.Combine(Path.GetDirectoryName(h.Paths.Root)!, "copy.txt");

        // Version 1 is exported after version 2 was added, so the text "first" shows the chosen
        // version is written, not the current one; a number that does not exist gives
        // Err_NotFound.
        Assert.True((await documents.ExportVersionAsync(d.Id, 1, target)).Success);
        Assert.Equal("first", File.ReadAllText(target));
        Fails(await documents.ExportVersionAsync(d.Id, 9, target), "Err_NotFound");
    }

    [Fact]
    public async Task ArchiveAndRestore_SearchShowsArchivedOnlyWhenAsked()
    {
        using var h = await StartAsync();
        var documents = h.Get<IDocumentService>();
        var d = Ok(await documents.CreateAsync(new LegalDocument { Title = "إنذار" }, h.TempFile("n.txt", "n")));
        var other = Ok(await documents.CreateAsync(new LegalDocument { Title = "خطاب" }, h.TempFile("letter.txt", "l")));

        Assert.True((await documents.ArchiveAsync(d.Id, "قديم")).Success);
        // An archived document takes no new version.
        Fails(await documents.AddVersionAsync(d.Id, h.TempFile("n2.txt", "n"), null), "Err_Archived");
        // The default query leaves archived documents out.
        Assert.Equal([other.Id], (await documents.SearchAsync(new DocumentQuery())).Select(e => e.Document.Id));
        Assert.Equal([d.Id], (await documents.SearchAsync(new DocumentQuery { Search = "إنذار", IncludeArchived = true })).Select(e => e.Document.Id));
        // Neither title contains "LETTER", so this match comes from the file name letter.txt,
        // compared without regard to case.
        Assert.Equal([other.Id], (await documents.SearchAsync(new DocumentQuery { Search = "LETTER" })).Select(e => e.Document.Id));

        Assert.True((await documents.RestoreAsync(d.Id)).Success);
        Assert.False((await documents.GetAsync(d.Id))!.Document.IsArchived);
    }

    [Fact]
    public async Task WithoutViewAll_DocumentsOfAnotherLawyersCaseAreHidden()
    {
        using var h = await StartAsync();
        // The role grants document view and edit but no wider view, so the user sees only
        // documents of cases tied to their staff member.
        var user = await h.UserAsync("lawyer2", "documents.view", "documents.edit");
        var me = await h.StaffAsync("أنا", user.Id);
        var client = await h.ClientAsync();
        // This case names the user's staff member as responsible lawyer; the next one names no
        // lawyer.
        var mine = Ok(await h.Get<IDocumentService>().CreateAsync(new LegalDocument { Title = "لي", CaseId = (await h.CaseAsync(client.Id, me.Id)).Id }, h.TempFile("a.txt", "a")));
        var hidden = Ok(await h.Get<IDocumentService>().CreateAsync(new LegalDocument { Title = "لغيري", CaseId = (await h.CaseAsync(client.Id)).Id }, h.TempFile("b.txt", "b")));

        await h.SignInAsAsync("lawyer2");
        var documents = h.Get<IDocumentService>();
        Assert.Equal([mine.Id], (await documents.SearchAsync(new DocumentQuery())).Select(e => e.Document.Id));
        // A hidden document reads as absent: GetAsync gives null and adding a version reports not
        // found rather than a permission error.
        Assert.Null(await documents.GetAsync(hidden.Id));
        Fails(await documents.AddVersionAsync(hidden.Id, h.TempFile("c.txt", "c"), null), "Err_NotFound");
    }
}
