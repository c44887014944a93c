/*
 * Client jobs through the services as AddBrinoMexCore joins them: a client added and edited with
 * its number, archived once nothing blocks and restored, a power of attorney with its
 * file, whose archived edit stores no new file, the list search, and the rules they
 * rest on: duplicates, formats, contact.
 */
using BrinoMex.Core.Clients;
using BrinoMex.Core.Files;
using BrinoMex.Core.Finance;
using static BrinoMex.Tests.Records.RecordsSeed;

namespace BrinoMex.Tests.Records;

/// <summary>
/// Each test builds its own host through StartAsync, on a fresh data root, so the first client a
/// test adds is expected to take sequence number 0001.
/// </summary>
public class ClientsTests
{
    [Fact]
    public async Task AddAndEdit_NumbersFromTheSequence_AndKeepsTheNumber()
    {
        using var h = await StartAsync();
        var clients = h.Get<IClientService>();
        var year = DateTime.Today.Year;

        var first = Ok(await clients.CreateAsync(new Client { NameAr = "شركة", Type = ClientType.Company, CommercialRegistration = "CR-1", Email = "a@b.kw" }));
        var second = await h.ClientAsync();
        // Numbers combine the current year with a four-digit counter in creation order: the direct
        // create gets CL-{year}-0001 and the helper's client, made second, gets 0002.
        Assert.Equal($"CL-{year}-0001", first.Number);
        Assert.Equal($"CL-{year}-0002", second.Number);

        var edit = (await clients.GetAsync(first.Id))!;
        edit.NameEn = "Company";
        // The edit sends a different number, but the stored record is expected to keep
        // CL-{year}-0001, so an update keeps the number issued at creation while fields such as
        // NameEn are saved.
        edit.Number = "X";
        Assert.True((await clients.UpdateAsync(edit)).Success);
        var stored = (await clients.GetAsync(first.Id))!;
        Assert.Equal("Company", stored.NameEn);
        Assert.Equal($"CL-{year}-0001", stored.Number);
    }

    [Fact]
    public async Task Create_RefusesDuplicateIds_BadFormat_AndNoContact_WarnsOnSharedMobile()
    {
        using var h = await StartAsync();
        var clients = h.Get<IClientService>();
        // This mobile carries a country code, a space and a dash; the duplicate check at the end
        // of the test relies on it matching the bare digits 96555551234.
        Ok(await clients.CreateAsync(new Client { NameAr = "أ", CivilId = "280010112345", Mobile = "+965 5555-1234" }));
        Ok(await clients.CreateAsync(new Client { NameAr = "ب", Type = ClientType.Company, CommercialRegistration = "cr-9", Phone = "22" }));

        // The civil ID repeats the first client's and "x@y" is expected to fail the email format,
        // so both errors come back from one call; Fails only checks that the listed keys appear,
        // not that no others do.
        Fails(await clients.CreateAsync(new Client { NameAr = "ج", CivilId = "280010112345", Email = "x@y" }),
            "Err_ClientCivilIdDuplicate", "Err_EmailFormat");
        // The earlier company stored "cr-9", so "CR-9" is expected to clash: commercial
        // registrations are compared without regard to case.
        Fails(await clients.CreateAsync(new Client { NameAr = "د", Type = ClientType.Company, CommercialRegistration = "CR-9", Phone = "1" }), "Err_ClientCrDuplicate");
        // An empty Arabic name, a civil ID with a dash, and no mobile, phone or email each add
        // their own error to the same result.
        Fails(await clients.CreateAsync(new Client { NameAr = "", CivilId = "28-001" }),
            "Err_NameArRequired", "Err_CivilIdFormat", "Err_ClientContactRequired");

        // A shared mobile is a warning, not an error: "+965 5555-1234" and "96555551234" reduce to
        // the same digits, so exactly one warning and no errors are expected.
        var check = await clients.CheckDuplicatesAsync(new Client { NameAr = "ه", Mobile = "96555551234" });
        Assert.Empty(check.Errors);
        Assert.Single(check.Warnings);
    }

    [Fact]
    public async Task Archive_BlockedByOpenCaseAndActiveContract_ThenArchivedAndRestored()
    {
        using var h = await StartAsync();
        var clients = h.Get<IClientService>();
        var client = await h.ClientAsync();
        // The helper's case has the "new" status and so counts as open; the contract created next
        // counts as active, giving the two blockers checked below.
        await h.CaseAsync(client.Id);
        Ok(await h.Get<IContractService>().CreateAsync(new Contract { Title = "أتعاب", ClientId = client.Id }, null));

        Assert.Equal(2, (await clients.GetArchiveBlockersAsync(client.Id)).Count);
        // The refusal names the general blocked key and one key for each blocker.
        Fails(await clients.ArchiveAsync(client.Id, "انتهى"), "Err_ArchiveBlocked", "Block_ClientOpenCases", "Block_ClientActiveContracts");

        // A client with no case or contract can be archived; it then refuses updates until
        // RestoreAsync clears the flag.
        var free = await h.ClientAsync("حر");
        Assert.True((await clients.ArchiveAsync(free.Id, "انتهى")).Success);
        Assert.True((await clients.GetAsync(free.Id))!.IsArchived);
        Fails(await clients.UpdateAsync((await clients.GetAsync(free.Id))!), "Err_Archived");
        Assert.True((await clients.RestoreAsync(free.Id)).Success);
        Assert.False((await clients.GetAsync(free.Id))!.IsArchived);
    }

    [Fact]
    public async Task PowerOfAttorney_SavedWithItsFile_ThenArchived()
    {
        using var h = await StartAsync();
        var clients = h.Get<IClientService>();
        var client = await h.ClientAsync();
        var file = h.TempFile("poa.pdf", "poa scan");

        // The number is given with spaces around it and is expected back trimmed as "77/2026".
        var poa = Ok(await clients.SavePowerOfAttorneyAsync(new PowerOfAttorney
        {
            ClientId = client.Id, Number = " 77/2026 ", TypeId = await h.LookupAsync("PoaTypes", "general"),
            IssueDate = DateTime.Today, ExpiryDate = DateTime.Today.AddDays(10),
        }, file));

        Assert.Equal("poa.pdf", poa.Attachment!.OriginalName);
        // Reading the stored attachment through GetFullPath must return the text of the temporary
        // file that was passed in.
        Assert.Equal("poa scan", File.ReadAllText(h.Get<IAttachmentStore>().GetFullPath(poa.Attachment)));
        Assert.Equal("77/2026", (await clients.GetPowersOfAttorneyAsync(client.Id, false)).Single().Number);

        Assert.True((await clients.ArchivePowerOfAttorneyAsync(poa.Id, "ألغيت")).Success);
        // Archived powers of attorney are listed only when the second argument is true.
        Assert.Empty(await clients.GetPowersOfAttorneyAsync(client.Id, false));
        Assert.Single(await clients.GetPowersOfAttorneyAsync(client.Id, true));
    }

    [Fact]
    public async Task PowerOfAttorney_ArchivedEdit_IsRefusedBeforeItsNewFileIsStored()
    {
        using var h = await StartAsync();
        var clients = h.Get<IClientService>();
        var client = await h.ClientAsync();
        // Saved with no file, so nothing has been written under the poa attachments folder before
        // the archived edit.
        var poa = Ok(await clients.SavePowerOfAttorneyAsync(new PowerOfAttorney
        {
            ClientId = client.Id, Number = "78/2026", TypeId = await h.LookupAsync("PoaTypes", "general"), IssueDate = DateTime.Today,
        }, null));
        Assert.True((await clients.ArchivePowerOfAttorneyAsync(poa.Id, null)).Success);

        var archived = (await clients.GetPowersOfAttorneyAsync(client.Id, true)).Single();
        Fails(await clients.SavePowerOfAttorneyAsync(archived, h.TempFile("new.pdf", "new scan")), "Err_Archived");
        // Because the earlier save stored no file, an absent poa folder shows the refused edit
        // wrote nothing: the archived check comes before the new file is stored.
        Assert.False(Directory.Exists(Path.Combine(h.Paths.FilesDirectory, "Attachments", "poa")));
    }

    [Fact]
    public async Task PowerOfAttorney_RefusesMissingNumberAndType_BadDates_MissingFile()
    {
        using var h = await StartAsync();
        var clients = h.Get<IClientService>();
        var client = await h.ClientAsync();

        // A blank number, no type (reported as Err_ParentRequired), an issue date two days ahead,
        // an expiry one day before that issue date, and a path that does not exist are all
        // reported in one result.
        Fails(await clients.SavePowerOfAttorneyAsync(new PowerOfAttorney
            {
                ClientId = client.Id, Number = " ", IssueDate = DateTime.Today.AddDays(2), ExpiryDate = DateTime.Today.AddDays(1),
            }, Path.Combine(h.Paths.Root, "no-such.pdf")),
            "Err_PoaNumberRequired", "Err_ParentRequired", "Err_ExpiryBeforeIssue", "Err_IssueDateFuture", "Err_FileNotFound");
    }

    [Fact]
    public async Task Search_MatchesTextAndType_AndArchivedOnlyWhenAsked()
    {
        using var h = await StartAsync();
        var clients = h.Get<IClientService>();
        var person = Ok(await clients.CreateAsync(new Client { NameAr = "أحمد", Mobile = "99001122" }));
        var firm = Ok(await clients.CreateAsync(new Client { NameAr = "أحمد للتجارة", Type = ClientType.Company, Phone = "22334455" }));
        Assert.True((await clients.ArchiveAsync(firm.Id, null)).Success);

        // Both names contain "أحمد", but the company is archived, so only the person returns when
        // archived records are left out.
        Assert.Equal([person.Id], (await clients.SearchAsync("أحمد", null, false)).Select(c => c.Id));
        // The query "990-011" is expected to match the mobile 99001122: the dash is ignored and
        // the digits 990011 are found inside the stored number.
        Assert.Equal([person.Id], (await clients.SearchAsync("990-011", null, false)).Select(c => c.Id));
        // With archived records included and the type set to Company, only the firm matches; the
        // person is dropped by its type.
        Assert.Equal([firm.Id], (await clients.SearchAsync("أحمد", ClientType.Company, true)).Select(c => c.Id));
    }
}
