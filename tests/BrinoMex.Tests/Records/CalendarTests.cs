/*
 * The calendar job through the services as AddBrinoMexCore joins them: the events of a
 * period from sessions, tasks, powers of attorney, contracts and instalments, narrowed by lawyer
 * and kind, and the kinds offered as the module switches and the user's permissions allow.
 */
using BrinoMex.Core.Calendar;
using BrinoMex.Core.Clients;
using BrinoMex.Core.Common;
using BrinoMex.Core.Finance;
using BrinoMex.Core.Modules;
using BrinoMex.Core.Sessions;
using BrinoMex.Core.Tasks;
using static BrinoMex.Tests.Records.RecordsSeed;

namespace BrinoMex.Tests.Records;

public class CalendarTests
{
    [Fact]
    public async Task Events_ForAPeriod_FromEverySource_NarrowedByLawyerAndKind()
    {
        using var h = await StartAsync();
        var today = DateTime.Today;
        var lawyer = await h.StaffAsync("محامي");
        var client = await h.ClientAsync();
        var c = await h.CaseAsync(client.Id, lawyer.Id);
        // Dated sources, counted in days from today: a session at 1, a task at 2, an instalment at
        // 3, a power-of-attorney expiry at 5 and a contract end at 10.
        Ok(await h.Get<ISessionService>().CreateAsync(new CourtSession { CaseId = c.Id, Date = today.AddDays(1).AddHours(9), AttendingLawyerId = lawyer.Id }));
        Ok(await h.Get<ITaskService>().CreateAsync(new OfficeTask { Title = "مذكرة", DueDate = today.AddDays(2), AssigneeId = lawyer.Id }));
        Ok(await h.Get<IClientService>().SavePowerOfAttorneyAsync(new PowerOfAttorney
        {
            ClientId = client.Id, Number = "5", TypeId = await h.LookupAsync("PoaTypes", "general"), ExpiryDate = today.AddDays(5),
        }, null));
        Ok(await h.Get<IContractService>().CreateAsync(new Contract
        {
            Title = "أتعاب", ClientId = client.Id, TotalFees = 300, EndDate = today.AddDays(10),
            Installments = [new ContractInstallment { DueDate = today.AddDays(3), Amount = 100 }],
        }, null));
        // This second contract ends 60 days out, beyond the 20-day window, so it adds no event.
        Ok(await h.Get<IContractService>().CreateAsync(new Contract { Title = "خارج المدة", ClientId = client.Id, EndDate = today.AddDays(60) }, null));
        var calendar = h.Get<ICalendarService>();

        // With no lawyer and no kinds given, nothing is narrowed. The five events come back in
        // date order: session, task, instalment, power of attorney, contract end.
        var all = await calendar.GetEventsAsync(today, today.AddDays(20), null, null!);
        Assert.Equal(
            [CalendarEventKind.Session, CalendarEventKind.TaskDue, CalendarEventKind.InstallmentDue, CalendarEventKind.PoaExpiry, CalendarEventKind.ContractEnd],
            all.Select(e => e.Kind));
        // Narrowing to the lawyer keeps only the session and the task, the two sources set with
        // that lawyer.
        Assert.Equal(
            [CalendarEventKind.Session, CalendarEventKind.TaskDue],
            (await calendar.GetEventsAsync(today, today.AddDays(20), lawyer.Id, null!)).Select(e => e.Kind));
        // A kind set keeps only the listed kinds.
        Assert.Equal(
            [CalendarEventKind.PoaExpiry],
            (await calendar.GetEventsAsync(today, today.AddDays(20), null, new HashSet<CalendarEventKind> { CalendarEventKind.PoaExpiry })).Select(e => e.Kind));
    }

    [Fact]
    public async Task Kinds_FollowTheModuleSwitches_AndThePermissions()
    {
        using var h = await StartAsync();
        var calendar = h.Get<ICalendarService>();
        // All five kinds are offered to the administrator with every module on.
        Assert.Equal(5, calendar.AvailableKinds.Count);

        Assert.True((await h.Get<IModuleService>().SetEnabledAsync("contracts", false)).Success);
        // Turning contracts off removes both the instalment and the contract-end kinds.
        Assert.Equal([CalendarEventKind.Session, CalendarEventKind.TaskDue, CalendarEventKind.PoaExpiry], calendar.AvailableKinds);

        await h.UserAsync("clerk", "calendar.view", "tasks.view");
        await h.UserAsync("guest", "tasks.view");
        await h.SignInAsAsync("clerk");
        // The clerk holds calendar.view and tasks.view and is offered only task due dates.
        Assert.Equal([CalendarEventKind.TaskDue], calendar.AvailableKinds);

        await h.SignInAsAsync("guest");
        // The guest lacks calendar.view, so fetching events is refused outright rather than
        // returning an empty list.
        await Assert.ThrowsAsync<PermissionDeniedException>(() => calendar.GetEventsAsync(DateTime.Today, DateTime.Today, null, null!));
    }
}
