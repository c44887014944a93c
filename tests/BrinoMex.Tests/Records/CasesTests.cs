/*
 * Case jobs through the services as AddBrinoMexCore joins them: a case opened and edited with
 * client, opponents and team, a status change with history, a litigation stage,
 * archive blocked by upcoming sessions, open tasks and unpaid invoices, then restore, the
 * list search, and the rules they rest on, including who sees which case without
 * cases.view_all.
 */
using BrinoMex.Core.Audit;
using BrinoMex.Core.Cases;
using BrinoMex.Core.Configuration;
using BrinoMex.Core.Finance;
using BrinoMex.Core.Sessions;
using BrinoMex.Core.Staff;
using BrinoMex.Core.Tasks;
using static BrinoMex.Tests.Records.RecordsSeed;

namespace BrinoMex.Tests.Records;

public class CasesTests
{
    [Fact]
    public async Task OpenAndEdit_NumberedWithClientOpponentsAndTeam()
    {
        using var h = await StartAsync();
        var cases = h.Get<ICaseService>();
        var lawyer = await h.StaffAsync("المسؤول");
        var helper = await h.StaffAsync("المساعد");
        var c = await h.CaseAsync((await h.ClientAsync()).Id, lawyer.Id);
        // The first case of the year is numbered with the year and a four-digit counter. Creation
        // records one status-history entry.
        Assert.Equal($"CS-{DateTime.Today.Year}-0001", c.Number);
        Assert.Single(c.StatusHistory);

        var edit = (await cases.GetAsync(c.Id))!;
        edit.ResponsibleLawyerId = helper.Id;
        // The team list holds a duplicate and the new responsible lawyer. The stored team keeps
        // only the other lawyer, once.
        edit.TeamIds = [lawyer.Id, lawyer.Id, helper.Id];
        // The opponent's name is trimmed, and the opponent with a blank name is dropped.
        edit.Opponents = [new CaseParty { Name = " شركة الخصم ", RoleId = await h.LookupAsync("PartyRoles", "defendant") }, new CaseParty { Name = " " }];
        // Number and IsArchived set on the edit are not taken by UpdateAsync. The stored case
        // keeps its number and stays unarchived.
        edit.Number = "X";
        edit.IsArchived = true;
        Assert.True((await cases.UpdateAsync(edit)).Success);

        var stored = (await cases.GetAsync(c.Id))!;
        Assert.False(stored.IsArchived);
        Assert.Equal([lawyer.Id], stored.TeamIds);
        Assert.Equal("شركة الخصم", stored.Opponents.Single().Name);
        Assert.Equal(c.Number, stored.Number);
        // One Update audit entry records the lawyer change with old and new names, plus markers
        // for the team and opponent changes.
        var update = (await h.Get<IAuditService>().ForEntityAsync(c.Id.ToString())).Single(e => e.Action == "Update");
        foreach (var part in new[] { "Field_ResponsibleLawyer المسؤول المساعد", "Audit_CaseTeamChanged", "Audit_CaseOpponentsChanged" })
            Assert.Contains(part, update.Details);
    }

    [Fact]
    public async Task Create_RefusesMissingFields_InactiveStaff_CloseBeforeOpen()
    {
        using var h = await StartAsync();
        var gone = await h.StaffAsync("سابق");
        // Archived staff count as inactive, so they cannot be made responsible for a case.
        Assert.True((await h.Get<IStaffService>().ArchiveAsync(gone.Id, null)).Success);

        // One create is expected to fail with every listed code together, not just the first
        // problem found.
        Fails(await h.Get<ICaseService>().CreateAsync(new Case
            {
                Subject = " ", ClientId = Guid.NewGuid(), ResponsibleLawyerId = gone.Id,
                OpenDate = DateTime.Today, CloseDate = DateTime.Today.AddDays(-1),
            }),
            "Err_SubjectRequired", "Err_ClientRequired", "Err_StaffInactive", "Err_CloseBeforeOpen", "Err_ParentRequired");
    }

    [Fact]
    public async Task ChangeStatus_AppendsHistory_RefusesDisabledStatus()
    {
        using var h = await StartAsync();
        var cases = h.Get<ICaseService>();
        var c = await h.CaseAsync((await h.ClientAsync()).Id);
        var progress = await h.LookupAsync("CaseStatuses", "in_progress");

        // The note is trimmed. The new history entry records the previous status, the new status
        // and the note.
        Assert.True((await cases.ChangeStatusAsync(c.Id, progress, " بدأ التداول ")).Success);
        var change = (await cases.GetAsync(c.Id))!.StatusHistory.Last();
        Assert.Equal((c.StatusId, progress, "بدأ التداول"), (change.FromStatusId, change.ToStatusId, change.Note));

        var postponed = await h.LookupAsync("CaseStatuses", "postponed");
        // Once a status value is disabled in its lookup, changing a case to it is refused.
        Assert.True((await h.Get<ILookupService>().SetActiveAsync("CaseStatuses", postponed, false)).Success);
        Fails(await cases.ChangeStatusAsync(c.Id, postponed, null), "Err_ValueDisabled");
    }

    [Fact]
    public async Task SaveStage_StoresAValidStage_RefusesRangeMismatchesAndJudgmentBeforeFiling()
    {
        using var h = await StartAsync();
        var cases = h.Get<ICaseService>();
        var c = await h.CaseAsync((await h.ClientAsync()).Id);
        var first = await h.LookupAsync("LitigationDegrees", "first");
        var general = await h.LookupAsync("Courts", "general_court");

        // A consistent stage: a first-degree court with a circuit of that court, year 2026, and
        // judgment 30 days after filing. The automated number is stored trimmed.
        var stage = new CaseStage
        {
            DegreeId = first, CourtId = general, CircuitId = await h.LookupAsync("Circuits", "general_civil"),
            AutomatedNumber = " 2026/101 ", Year = 2026, FilingDate = DateTime.Today.AddDays(-30), JudgmentDate = DateTime.Today,
        };
        Assert.True((await cases.SaveStageAsync(c.Id, stage)).Success);
        Assert.Equal("2026/101", (await cases.GetAsync(c.Id))!.CurrentStage!.AutomatedNumber);

        // Four faults in one stage: an appeal degree paired with a first-degree court, a circuit
        // of another court, the year 1949 out of range, and judgment a day before filing. All four
        // are expected together.
        Fails(await cases.SaveStageAsync(c.Id, new CaseStage
            {
                DegreeId = await h.LookupAsync("LitigationDegrees", "appeal"), CourtId = general,
                CircuitId = await h.LookupAsync("Circuits", "appeal_commercial"), Year = 1949,
                FilingDate = DateTime.Today, JudgmentDate = DateTime.Today.AddDays(-1),
            }),
            "Err_CourtDegreeMismatch", "Err_CircuitCourtMismatch", "Err_YearRange", "Err_JudgmentBeforeFiling");
    }

    [Fact]
    public async Task Archive_BlockedByUpcomingSessionOpenTaskAndUnpaidInvoice_ThenArchivedAndRestored()
    {
        using var h = await StartAsync();
        var cases = h.Get<ICaseService>();
        var c = await h.CaseAsync((await h.ClientAsync()).Id);
        // A session in three days, an open task and an issued unpaid invoice each block archiving.
        var session = Ok(await h.Get<ISessionService>().CreateAsync(new CourtSession { CaseId = c.Id, Date = DateTime.Today.AddDays(3).AddHours(9) }));
        var task = Ok(await h.Get<ITaskService>().CreateAsync(new OfficeTask { Title = "صحيفة", CaseId = c.Id }));
        var invoices = h.Get<IInvoiceService>();
        var invoice = Ok(await invoices.SaveDraftAsync(new Invoice { ClientId = c.ClientId, CaseId = c.Id, Lines = [new InvoiceLine { Description = "أتعاب", UnitPrice = 100 }] }));
        Assert.True((await invoices.IssueAsync(invoice.Id)).Success);

        // The refusal carries the general archive code followed by one code per blocker.
        Fails(await cases.ArchiveAsync(c.Id, "حفظ"), "Err_ArchiveBlocked", "Block_CaseUpcomingSessions", "Block_CaseOpenTasks", "Block_CaseUnpaidInvoices");

        // Cancelling the session, completing the task and cancelling the invoice clear all
        // blockers, so archiving then succeeds.
        Assert.True((await h.Get<ISessionService>().CancelAsync(session.Id, "شطب")).Success);
        Assert.True((await h.Get<ITaskService>().CompleteAsync(task.Id)).Success);
        Assert.True((await invoices.CancelAsync(invoice.Id, "خطأ")).Success);
        Assert.Empty(await cases.GetArchiveBlockersAsync(c.Id));
        Assert.True((await cases.ArchiveAsync(c.Id, "حفظ")).Success);
        // An archived case refuses edits until it is restored.
        Fails(await cases.UpdateAsync((await cases.GetAsync(c.Id))!), "Err_Archived");
        Assert.True((await cases.RestoreAsync(c.Id)).Success);
        Assert.False((await cases.GetAsync(c.Id))!.IsArchived);
    }

    [Fact]
    public async Task WithoutViewAll_AUserSeesOnlyCasesWhereTheyAreLawyerOrTeam()
    {
        using var h = await StartAsync();
        // The user has cases.view and cases.edit but not cases.view_all. Their staff record is
        // linked to the user account.
        var user = await h.UserAsync("lawyer1", "cases.view", "cases.edit");
        var me = await h.StaffAsync("أنا", user.Id);
        var other = await h.StaffAsync("زميل");
        var client = await h.ClientAsync();
        // Three cases: one where the user's staff record is responsible, one where it is only on
        // the team, and one with neither.
        var mine = await h.CaseAsync(client.Id, me.Id);
        var team = await h.CaseAsync(client.Id, other.Id, me.Id);
        var foreign = await h.CaseAsync(client.Id, other.Id);

        await h.SignInAsAsync("lawyer1");
        var cases = h.Get<ICaseService>();
        // Search returns only the first two. Ids are sorted on both sides because result order is
        // not part of the check.
        Assert.Equal(new[] { mine.Id, team.Id }.Order(), (await cases.SearchAsync(new CaseQuery())).Select(c => c.Id).Order());
        Assert.NotNull(await cases.GetAsync(team.Id));
        // A case outside the user's reach reads as absent. Changing its status reports
        // Err_NotFound rather than a permission error.
        Assert.Null(await cases.GetAsync(foreign.Id));
        Fails(await cases.ChangeStatusAsync(foreign.Id, await h.LookupAsync("CaseStatuses", "closed"), null), "Err_NotFound");
    }

    [Fact]
    public async Task Search_FiltersByTextOpenStateAndArchive()
    {
        using var h = await StartAsync();
        var cases = h.Get<ICaseService>();
        var client = await h.ClientAsync("مؤسسة النور");
        var open = await h.CaseAsync(client.Id);
        var closed = await h.CaseAsync((await h.ClientAsync()).Id);
        Assert.True((await cases.ChangeStatusAsync(closed.Id, await h.LookupAsync("CaseStatuses", "closed"), null)).Success);
        var archived = await h.CaseAsync(client.Id);
        Assert.True((await cases.ArchiveAsync(archived.Id, null)).Success);

        // The text search matches the client's name. The archived case of the same client is
        // hidden unless IncludeArchived is set, which gives two.
        Assert.Equal([open.Id], (await cases.SearchAsync(new CaseQuery { Search = "النور" })).Select(c => c.Id));
        Assert.Equal(2, (await cases.SearchAsync(new CaseQuery { Search = "النور", IncludeArchived = true })).Count);
        // Open = false returns only the case moved to the closed status.
        Assert.Equal([closed.Id], (await cases.SearchAsync(new CaseQuery { Open = false })).Select(c => c.Id));
    }
}
