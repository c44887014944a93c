/*
 * Court-session jobs through the services as AddBrinoMexCore joins them: a session scheduled and
 * edited, an outcome with the next hearing created once, a cancellation with its
 * reason, the day's roll, the list search, and the rules they rest on.
 */
using BrinoMex.Core.Cases;
using BrinoMex.Core.Sessions;
using static BrinoMex.Tests.Records.RecordsSeed;

namespace BrinoMex.Tests.Records;

public class SessionsTests
{
    /// <summary>
    /// Tomorrow at 10:00, fixed once for the class; tests use it for sessions that lie in the
    /// future.
    /// </summary>
    private static readonly DateTime Tomorrow10 = DateTime.Today.AddDays(1).AddHours(10);

    [Fact]
    public async Task ScheduleAndEdit_TakesTheCourtFromTheCurrentStage()
    {
        using var h = await StartAsync();
        var sessions = h.Get<ISessionService>();
        var c = await h.CaseAsync((await h.ClientAsync()).Id);
        var general = await h.LookupAsync("Courts", "general_court");
        // The case's current stage sets the general court; the session created next gives no court
        // and is expected to take it from that stage.
        Assert.True((await h.Get<ICaseService>().SaveStageAsync(c.Id, new CaseStage { DegreeId = await h.LookupAsync("LitigationDegrees", "first"), CourtId = general })).Success);

        // Blank notes are expected to be stored as null.
        var s = Ok(await sessions.CreateAsync(new CourtSession { CaseId = c.Id, Date = Tomorrow10, Notes = "  " }));
        Assert.Equal(general, s.CourtId);
        Assert.Null(s.Notes);

        s.Date = Tomorrow10.AddHours(1);
        s.TypeId = await h.LookupAsync("SessionTypes", "pleading");
        Assert.True((await sessions.UpdateAsync(s)).Success);
        var stored = (await sessions.GetAsync(s.Id))!.Session;
        Assert.Equal((Tomorrow10.AddHours(1), s.TypeId), (stored.Date, stored.TypeId));
    }

    [Fact]
    public async Task Create_RefusesMissingDate_ForeignCircuit_ArchivedCase_AndEditOfCancelled()
    {
        using var h = await StartAsync();
        var sessions = h.Get<ISessionService>();
        var c = await h.CaseAsync((await h.ClientAsync()).Id);

        // A missing date and a circuit belonging to another court each give an error in the same
        // result.
        Fails(await sessions.CreateAsync(new CourtSession
            {
                CaseId = c.Id, CourtId = await h.LookupAsync("Courts", "general_court"),
                CircuitId = await h.LookupAsync("Circuits", "appeal_commercial"),
            }),
            "Err_SessionDateRequired", "Err_CircuitCourtMismatch");

        var s = Ok(await sessions.CreateAsync(new CourtSession { CaseId = c.Id, Date = Tomorrow10 }));
        Assert.True((await sessions.CancelAsync(s.Id, "شطب")).Success);
        // Once cancelled, a session refuses updates; after the case is archived, new sessions for
        // it are refused as well.
        Fails(await sessions.UpdateAsync(s), "Err_SessionCancelled");

        Assert.True((await h.Get<ICaseService>().ArchiveAsync(c.Id, null)).Success);
        Fails(await sessions.CreateAsync(new CourtSession { CaseId = c.Id, Date = Tomorrow10 }), "Err_CaseArchived");
    }

    [Fact]
    public async Task RecordOutcome_CreatesTheNextHearingOnce()
    {
        using var h = await StartAsync();
        var sessions = h.Get<ISessionService>();
        var c = await h.CaseAsync((await h.ClientAsync()).Id);
        var s = Ok(await sessions.CreateAsync(new CourtSession { CaseId = c.Id, Date = DateTime.Today.AddHours(9) }));
        // The next hearing falls two weeks after the session, at the same hour.
        var next = DateTime.Today.AddDays(14).AddHours(9);

        // An outcome with a next date creates a new session for the same case and returns it; the
        // outcome is stored trimmed, and the first session keeps the new session's id and date.
        var created = (await sessions.RecordOutcomeAsync(s.Id, " التأجيل للاطلاع ", next)).Value!;
        Assert.Equal((c.Id, next), (created.CaseId, created.Date));
        var stored = (await sessions.GetAsync(s.Id))!.Session;
        Assert.Equal(("التأجيل للاطلاع", created.Id, next), (stored.Outcome, stored.NextSessionId, stored.NextSessionDate));

        // A second outcome with a next date is refused because the first session already has its
        // next hearing.
        Fails(await sessions.RecordOutcomeAsync(s.Id, "حكم", next.AddDays(1)), "Err_NextAlreadyCreated");
        // On the new session the outcome is blank and the next date equals its own date, which
        // counts as not after it, so both errors come back.
        Fails(await sessions.RecordOutcomeAsync(created.Id, " ", created.Date), "Err_OutcomeRequired", "Err_NextBeforeSession");
        // Only the original session and the one created from it exist; the refused calls added
        // none.
        Assert.Equal(2, (await sessions.SearchAsync(new SessionQuery { CaseId = c.Id })).Count);
    }

    [Fact]
    public async Task Cancel_NeedsAReason_AndAHeldSessionIsLocked()
    {
        using var h = await StartAsync();
        var sessions = h.Get<ISessionService>();
        var c = await h.CaseAsync((await h.ClientAsync()).Id);
        var held = Ok(await sessions.CreateAsync(new CourtSession { CaseId = c.Id, Date = DateTime.Today.AddHours(9) }));
        var later = Ok(await sessions.CreateAsync(new CourtSession { CaseId = c.Id, Date = Tomorrow10 }));
        // An outcome with no next date records the session as held without creating another one.
        Assert.True((await sessions.RecordOutcomeAsync(held.Id, "حجز للحكم", null)).Success);

        // A held session cannot be cancelled; a blank reason is refused, and a given reason is
        // stored trimmed.
        Fails(await sessions.CancelAsync(held.Id, "خطأ"), "Err_HeldSessionLocked");
        Fails(await sessions.CancelAsync(later.Id, " "), "Err_CancelReasonRequired");
        Assert.True((await sessions.CancelAsync(later.Id, " تنازل ")).Success);
        var cancelled = (await sessions.GetAsync(later.Id))!.Session;
        Assert.Equal((SessionStatus.Cancelled, "تنازل"), (cancelled.StatusAt(DateTime.Now), cancelled.CancelReason));
    }

    [Fact]
    public async Task Roll_ListsTheDayWithClientOpponentsAndPreviousDecision_LeavingOutCancelled()
    {
        using var h = await StartAsync();
        var sessions = h.Get<ISessionService>();
        var cases = h.Get<ICaseService>();
        var c = await h.CaseAsync((await h.ClientAsync("سعاد")).Id);
        var edit = (await cases.GetAsync(c.Id))!;
        // Two opponents are saved on the case; the roll joins their names with an Arabic comma.
        edit.Opponents = [new CaseParty { Name = "بنك" }, new CaseParty { Name = "شركة" }];
        Assert.True((await cases.UpdateAsync(edit)).Success);

        // A session a week earlier with outcome "تأجيل" supplies the previous decision shown on
        // today's roll line.
        var earlier = Ok(await sessions.CreateAsync(new CourtSession { CaseId = c.Id, Date = DateTime.Today.AddDays(-7).AddHours(9) }));
        Assert.True((await sessions.RecordOutcomeAsync(earlier.Id, "تأجيل", null)).Success);
        var today = Ok(await sessions.CreateAsync(new CourtSession { CaseId = c.Id, Date = DateTime.Today.AddHours(11) }));
        var dropped = Ok(await sessions.CreateAsync(new CourtSession { CaseId = c.Id, Date = DateTime.Today.AddHours(12) }));
        Assert.True((await sessions.CancelAsync(dropped.Id, "شطب")).Success);

        // Of the three sessions, the week-old one is not today and the 12:00 one is cancelled, so
        // only the 11:00 session is listed.
        var line = Assert.Single(await sessions.GetRollAsync(DateTime.Today, null, null));
        Assert.Equal(today.Id, line.Session.Id);
        Assert.Equal(("سعاد", "بنك، شركة", "تأجيل"), (line.ClientName, line.Opponents, line.PreviousDecision));
    }

    [Fact]
    public async Task Search_FiltersByDateLawyerAndStatus()
    {
        using var h = await StartAsync();
        var sessions = h.Get<ISessionService>();
        var lawyer = await h.StaffAsync("حاضر");
        var c = await h.CaseAsync((await h.ClientAsync()).Id);
        var attended = Ok(await sessions.CreateAsync(new CourtSession { CaseId = c.Id, Date = Tomorrow10, AttendingLawyerId = lawyer.Id }));
        // Two days past and with no outcome, this session counts as unrecorded; the future session
        // does not.
        var past = Ok(await sessions.CreateAsync(new CourtSession { CaseId = c.Id, Date = DateTime.Today.AddDays(-2).AddHours(9) }));

        // Only the first session names the attending lawyer.
        Assert.Equal([attended.Id], (await sessions.SearchAsync(new SessionQuery { LawyerId = lawyer.Id })).Select(e => e.Session.Id));
        Assert.Equal([past.Id], (await sessions.SearchAsync(new SessionQuery { Status = SessionStatus.Unrecorded })).Select(e => e.Session.Id));
        // To is tomorrow at midnight, yet the session at tomorrow 10:00 is included, so the upper
        // bound covers the whole To day; the session two days ago falls before From.
        Assert.Equal([attended.Id], (await sessions.SearchAsync(new SessionQuery { From = DateTime.Today, To = DateTime.Today.AddDays(1) })).Select(e => e.Session.Id));
    }
}
