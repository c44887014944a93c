/*
 * Staff jobs through the services as AddBrinoMexCore joins them: a member added and edited,
 * archived while nothing is open and restored, the list search, and the rules they
 * rest on: civil ID format, duplicates and masking, hire date, the user link, and the open-work
 * blockers.
 */
using BrinoMex.Core.Abstractions;
using BrinoMex.Core.Cases;
using BrinoMex.Core.Security;
using BrinoMex.Core.Staff;
using BrinoMex.Core.Tasks;
using static BrinoMex.Tests.Records.RecordsSeed;

namespace BrinoMex.Tests.Records;

public class StaffTests
{
    [Fact]
    public async Task AddAndEdit_StoresTheMember()
    {
        using var h = await StartAsync();
        var staff = h.Get<IStaffService>();
        // The administrator's user id serves as the member's user link, and GetByUserAsync later
        // finds the member through it.
        var admin = h.Get<IUserSession>().Current!.User.Id;

        // The Arabic name is given with spaces on both sides and is expected back trimmed.
        var created = Ok(await staff.CreateAsync(new StaffMember
        {
            NameAr = "  سالم  ", CivilId = "290010112345", HireDate = DateTime.Today, UserId = admin,
            JobTitleId = await h.LookupAsync("JobTitles", "lawyer"),
        }));
        var edit = (await staff.GetAsync(created.Id))!;
        edit.Email = "salem@office.kw";
        Assert.True((await staff.UpdateAsync(edit)).Success);

        var stored = (await staff.GetAsync(created.Id))!;
        Assert.Equal("سالم", stored.NameAr);
        Assert.Equal("salem@office.kw", stored.Email);
        Assert.Equal(created.Id, (await staff.GetByUserAsync(admin))!.Id);
    }

    [Fact]
    public async Task Create_RefusesBadFields_DuplicateCivilId_AndLinkedUser()
    {
        using var h = await StartAsync();
        var staff = h.Get<IStaffService>();
        var admin = h.Get<IUserSession>().Current!.User.Id;
        // This member takes the civil ID and the administrator's link, so the next create clashes
        // on the link and the one after on the civil ID.
        Ok(await staff.CreateAsync(new StaffMember { NameAr = "أ", CivilId = "290010112345", UserId = admin }));

        // Each bad field adds its own key: a five-digit civil ID, an email with no at sign, a hire
        // date tomorrow, and a user already linked to another member.
        Fails(await staff.CreateAsync(new StaffMember
            {
                NameAr = " ", CivilId = "12345", Email = "no-at", HireDate = DateTime.Today.AddDays(1), UserId = admin,
            }),
            "Err_NameArRequired", "Err_CivilIdFormat", "Err_EmailFormat", "Err_HireDateFuture", "Err_UserAlreadyLinked");
        Fails(await staff.CreateAsync(new StaffMember { NameAr = "ب", CivilId = "290010112345" }), "Err_CivilIdDuplicate");
    }

    [Fact]
    public async Task WithoutSensitiveView_CivilIdIsMasked_AndAnEditKeepsTheStoredOne()
    {
        using var h = await StartAsync();
        // Created while signed in as the administrator, before switching to a user without the
        // sensitive view.
        var member = Ok(await h.Get<IStaffService>().CreateAsync(new StaffMember { NameAr = "سالم", CivilId = "290010112345" }));
        // The role has staff view and edit only, with no permission for sensitive fields.
        await h.UserAsync("hrclerk", "staff.view", "staff.edit");
        await h.SignInAsAsync("hrclerk");
        var staff = h.Get<IStaffService>();

        var seen = (await staff.GetAsync(member.Id))!;
        // All but the last four digits become asterisks: "290010112345" shows as "********2345",
        // still twelve characters long.
        Assert.Equal("********2345", seen.CivilId);
        // A search by the start of the civil ID finds nothing for this user, so search does not
        // match on the hidden digits.
        Assert.Empty(await staff.SearchAsync("2900101", false));
        seen.Mobile = "99887766";
        // The update sends the masked value back, yet the repository, read directly without
        // masking, still holds the full civil ID, so this user's edit leaves it unchanged.
        Assert.True((await staff.UpdateAsync(seen)).Success);
        Assert.Equal("290010112345", (await h.Get<IRepository<StaffMember>>().GetByIdAsync(member.Id))!.CivilId);
    }

    [Fact]
    public async Task Archive_BlockedByOpenCaseAndTask_ThenArchivedAndRestored()
    {
        using var h = await StartAsync();
        var staff = h.Get<IStaffService>();
        var member = await h.StaffAsync("محامي");
        // The member is the case's responsible lawyer and the task's assignee, the two open-work
        // blockers.
        var c = await h.CaseAsync((await h.ClientAsync()).Id, member.Id);
        var task = Ok(await h.Get<ITaskService>().CreateAsync(new OfficeTask { Title = "مذكرة", AssigneeId = member.Id }));

        Fails(await staff.ArchiveAsync(member.Id, "ترك"), "Err_ArchiveBlocked", "Block_StaffOpenCases", "Block_StaffOpenTasks");

        // Closing the case and completing the task clear both blockers, after which archiving
        // succeeds and stores its reason.
        Assert.True((await h.Get<ICaseService>().ChangeStatusAsync(c.Id, await h.LookupAsync("CaseStatuses", "closed"), null)).Success);
        Assert.True((await h.Get<ITaskService>().CompleteAsync(task.Id)).Success);
        Assert.True((await staff.ArchiveAsync(member.Id, "ترك")).Success);
        var archived = (await staff.GetAsync(member.Id))!;
        Assert.True(archived.IsArchived);
        Assert.Equal("ترك", archived.ArchiveReason);
        Fails(await staff.UpdateAsync(archived), "Err_Archived");

        Assert.True((await staff.RestoreAsync(member.Id)).Success);
        Assert.False((await staff.GetAsync(member.Id))!.IsArchived);
    }

    [Fact]
    public async Task Restore_DropsAUserLinkNowHeldByAnother()
    {
        using var h = await StartAsync();
        var staff = h.Get<IStaffService>();
        var admin = h.Get<IUserSession>().Current!.User.Id;
        // The first member holds the administrator link and is then archived, which lets a second
        // member take the same link.
        var first = await h.StaffAsync("أول", admin);
        Assert.True((await staff.ArchiveAsync(first.Id, null)).Success);
        var second = await h.StaffAsync("ثان", admin);

        // Restoring the first member cannot give back a link now held by the second, so its link
        // becomes null and the second keeps it.
        Assert.True((await staff.RestoreAsync(first.Id)).Success);
        Assert.Null((await staff.GetAsync(first.Id))!.UserId);
        Assert.Equal(second.Id, (await staff.GetByUserAsync(admin))!.Id);
    }

    [Fact]
    public async Task Search_MatchesText_AndArchivedOnlyWhenAsked()
    {
        using var h = await StartAsync();
        var staff = h.Get<IStaffService>();
        var kept = Ok(await staff.CreateAsync(new StaffMember { NameAr = "خالد", BarRegistrationNo = "BR-77" }));
        // "خالدة" begins with "خالد", so the archived member matches the text search once archived
        // records are included, as the count of 2 shows.
        var gone = await h.StaffAsync("خالدة");
        await h.StaffAsync("منى");
        Assert.True((await staff.ArchiveAsync(gone.Id, null)).Success);

        Assert.Equal([kept.Id], (await staff.SearchAsync("خالد", false)).Select(s => s.Id));
        // The bar registration is matched without regard to case.
        Assert.Equal([kept.Id], (await staff.SearchAsync("br-77", false)).Select(s => s.Id));
        Assert.Equal(2, (await staff.SearchAsync("خالد", true)).Count);
        // The options list leaves archived members out.
        Assert.DoesNotContain(await staff.GetOptionsAsync(), o => o.Id == gone.Id);
    }
}
