/*
 * Task jobs through the services as AddBrinoMexCore joins them: a task created and edited,
 * completed with the final status, archived and restored, the list search, and
 * the rules they rest on: title, status, inactive staff, archived case, the missing final status,
 * and which tasks a user without cases.view_all sees.
 */
using BrinoMex.Core.Cases;
using BrinoMex.Core.Configuration;
using BrinoMex.Core.Staff;
using BrinoMex.Core.Tasks;
using static BrinoMex.Tests.Records.RecordsSeed;

namespace BrinoMex.Tests.Records;

/// <summary>
/// Drives tasks through ITaskService on a seeded host from StartAsync, checking both stored fields
/// and the error keys that the Fails helper compares. Most tests create tasks and then read them
/// back through GetAsync, whose result carries the Task and an IsFinal flag. The visibility test
/// builds four tasks before it signs in as a restricted lawyer, so that the lawyer's search, get
/// and complete calls show which of those tasks stay hidden.
/// </summary>
public class TasksTests
{
    [Fact]
    public async Task CreateAndEdit_StartsOnTheFirstOpenStatus_ClientFollowsTheCase()
    {
        using var h = await StartAsync();
        var tasks = h.Get<ITaskService>();
        var client = await h.ClientAsync();
        var c = await h.CaseAsync(client.Id);

        // The title has spaces on both sides and ClientId is a random Guid, yet the task comes
        // back on the case's client with the "new" status, so the case decides the client and no
        // StatusId is needed.
        var t = Ok(await tasks.CreateAsync(new OfficeTask { Title = " تقديم مذكرة ", CaseId = c.Id, ClientId = Guid.NewGuid() }));
        Assert.Equal(await h.LookupAsync("TaskStatuses", "new"), t.StatusId);
        Assert.Equal(client.Id, t.ClientId);

        t.DueDate = DateTime.Today.AddDays(3).AddHours(15);
        t.PriorityId = await h.LookupAsync("TaskPriorities", "high");
        Assert.True((await tasks.UpdateAsync(t)).Success);
        var stored = (await tasks.GetAsync(t.Id))!.Task;
        Assert.Equal(("تقديم مذكرة", DateTime.Today.AddDays(3), t.PriorityId), (stored.Title, stored.DueDate, stored.PriorityId));
    }

    [Fact]
    public async Task Create_RefusesMissingTitle_InactiveStaff_ArchivedCase()
    {
        using var h = await StartAsync();
        var gone = await h.StaffAsync("سابق");
        Assert.True((await h.Get<IStaffService>().ArchiveAsync(gone.Id, null)).Success);
        var c = await h.CaseAsync((await h.ClientAsync()).Id);
        Assert.True((await h.Get<ICaseService>().ArchiveAsync(c.Id, null)).Success);

        // A single create hits three faults: a blank title, an archived assignee and an archived
        // case. All three keys must come back from that one call, not only the first one found.
        Fails(await h.Get<ITaskService>().CreateAsync(new OfficeTask { Title = " ", AssigneeId = gone.Id, CaseId = c.Id }),
            "Err_TitleRequired", "Err_StaffInactive", "Err_CaseArchived");
    }

    [Fact]
    public async Task Complete_MovesToTheFinalStatus_RefusedWithoutOne()
    {
        using var h = await StartAsync();
        var tasks = h.Get<ITaskService>();
        var t = Ok(await tasks.CreateAsync(new OfficeTask { Title = "مراجعة" }));

        // Completing a task that never had its status set moves it to "completed", sets
        // CompletedAt, and makes IsFinal true.
        Assert.True((await tasks.CompleteAsync(t.Id)).Success);
        var done = (await tasks.GetAsync(t.Id))!;
        Assert.True(done.IsFinal);
        Assert.Equal(await h.LookupAsync("TaskStatuses", "completed"), done.Task.StatusId);
        Assert.NotNull(done.Task.CompletedAt);

        var lookups = h.Get<ILookupService>();
        // Both "completed" and "cancelled" are switched off. Creating a task still works
        // afterwards, but completing it then fails with Err_NoFinalTaskStatus.
        foreach (var code in new[] { "completed", "cancelled" })
            Assert.True((await lookups.SetActiveAsync("TaskStatuses", await h.LookupAsync("TaskStatuses", code), false)).Success);
        var open = Ok(await tasks.CreateAsync(new OfficeTask { Title = "أخرى" }));
        Fails(await tasks.CompleteAsync(open.Id), "Err_NoFinalTaskStatus");
    }

    [Fact]
    public async Task ArchiveAndRestore()
    {
        using var h = await StartAsync();
        var tasks = h.Get<ITaskService>();
        var t = Ok(await tasks.CreateAsync(new OfficeTask { Title = "ملف" }));

        // The reason " مكرر " is saved trimmed, and from then on the archived task refuses
        // UpdateAsync until RestoreAsync clears IsArchived.
        Assert.True((await tasks.ArchiveAsync(t.Id, " مكرر ")).Success);
        var archived = (await tasks.GetAsync(t.Id))!.Task;
        Assert.Equal((true, "مكرر"), (archived.IsArchived, archived.ArchiveReason));
        Fails(await tasks.UpdateAsync(archived), "Err_Archived");

        Assert.True((await tasks.RestoreAsync(t.Id)).Success);
        Assert.False((await tasks.GetAsync(t.Id))!.Task.IsArchived);
    }

    [Fact]
    public async Task WithoutViewAll_ALawyerSeesTasksOnTheirCasesAssignedToThemOrTheirOwn()
    {
        using var h = await StartAsync();
        var tasks = h.Get<ITaskService>();
        // The user has the tasks permissions but not cases.view_all. Tasks 1 to 4 are created
        // before signing in as this user, so none of them is the user's own.
        var user = await h.UserAsync("lawyer3", "tasks.view", "tasks.create", "tasks.edit");
        var me = await h.StaffAsync("أنا", user.Id);
        var client = await h.ClientAsync();
        var myCase = await h.CaseAsync(client.Id, me.Id);
        var otherCase = await h.CaseAsync(client.Id);
        var onMyCase = Ok(await tasks.CreateAsync(new OfficeTask { Title = "1", CaseId = myCase.Id }));
        var assigned = Ok(await tasks.CreateAsync(new OfficeTask { Title = "2", CaseId = otherCase.Id, AssigneeId = me.Id }));
        var hidden = Ok(await tasks.CreateAsync(new OfficeTask { Title = "3", CaseId = otherCase.Id }));
        Ok(await tasks.CreateAsync(new OfficeTask { Title = "4" }));

        await h.SignInAsAsync("lawyer3");
        var own = Ok(await tasks.CreateAsync(new OfficeTask { Title = "5" }));
        var seen = await tasks.SearchAsync(new TaskQuery());
        // Of the five tasks, the user sees 1 (on a case tied to the user's staff record), 2
        // (assigned to them on another case) and 5 (their own). Task 3 (on the other case,
        // unassigned) and task 4 (no case, someone else's) stay out.
        Assert.Equal(new[] { onMyCase.Id, assigned.Id, own.Id }.Order(), seen.Select(e => e.Task.Id).Order());
        // Being assigned shows the task but not the case behind it, so Case comes back null.
        Assert.Null(seen.Single(e => e.Task.Id == assigned.Id).Case);
        // A hidden task looks missing rather than forbidden: GetAsync gives null and completing it
        // gives Err_NotFound.
        Assert.Null(await tasks.GetAsync(hidden.Id));
        Fails(await tasks.CompleteAsync(hidden.Id), "Err_NotFound");
    }

    [Fact]
    public async Task Search_FiltersOverdueFinalArchivedAndText()
    {
        using var h = await StartAsync();
        var tasks = h.Get<ITaskService>();
        // All three titles share a first word. Only "late" stays open and unarchived, and its due
        // date is yesterday.
        var late = Ok(await tasks.CreateAsync(new OfficeTask { Title = "إعلان الخصم", DueDate = DateTime.Today.AddDays(-1) }));
        var done = Ok(await tasks.CreateAsync(new OfficeTask { Title = "إعلان الحكم" }));
        Assert.True((await tasks.CompleteAsync(done.Id)).Success);
        var shelved = Ok(await tasks.CreateAsync(new OfficeTask { Title = "إعلان قديم" }));
        Assert.True((await tasks.ArchiveAsync(shelved.Id, null)).Success);

        // With default flags the search leaves out final and archived tasks, so only "late"
        // matches.
        Assert.Equal([late.Id], (await tasks.SearchAsync(new TaskQuery { Search = "إعلان" })).Select(e => e.Task.Id));
        // Even with final tasks included, the completed one has no due date, so the Overdue view
        // still holds only "late".
        Assert.Equal([late.Id], (await tasks.SearchAsync(new TaskQuery { View = TaskView.Overdue, IncludeFinal = true })).Select(e => e.Task.Id));
        Assert.Equal(3, (await tasks.SearchAsync(new TaskQuery { Search = "إعلان", IncludeFinal = true, IncludeArchived = true })).Count);
    }
}
