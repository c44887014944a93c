/*
 * Builds one date-ordered list of calendar events from the session, task, client and contract
 * services, turning each result into a CalendarEvent. Which sources are queried depends on
 * AvailableKinds, which pairs module availability with the user's view permission, narrowed by the
 * kinds the caller asks for. Sessions and tasks honour the lawyer filter. PoA expiries, contract
 * ends and instalments appear only when no lawyer is given.
 */
using BrinoMex.Core.Abstractions;
using BrinoMex.Core.Clients;
using BrinoMex.Core.Common;
using BrinoMex.Core.Finance;
using BrinoMex.Core.Modules;
using BrinoMex.Core.Security;
using BrinoMex.Core.Sessions;
using BrinoMex.Core.Tasks;

namespace BrinoMex.Core.Calendar;

public sealed class CalendarService : ICalendarService
{
    private readonly ISessionService _sessions;
    private readonly IClientService _clients;
    private readonly ITaskService _tasks;
    private readonly IContractService _contracts;
    private readonly IModuleService _modules;
    private readonly IAuthorizationService _authz;
    private readonly ITextProvider _text;

    public CalendarService(ISessionService sessions, IClientService clients, ITaskService tasks,
        IContractService contracts, IModuleService modules, IAuthorizationService authz,
        ITextProvider text)
    {
        _sessions = sessions; _clients = clients; _tasks = tasks;
        _contracts = contracts; _modules = modules; _authz = authz; _text = text;
    }

    /// <summary>الأنواع المسموح للمستخدم الحالي بعرضها.</summary>
    public IReadOnlyList<CalendarEventKind> AvailableKinds
    {
        // Recomputed on every read, so a change in modules or permissions shows on the next call;
        // each kind needs both its module and its view right.
        get
        {
            var list = new List<CalendarEventKind>();
            if (_modules.IsAvailable("sessions") && _authz.Can("sessions", "view"))
                list.Add(CalendarEventKind.Session);
            if (_modules.IsAvailable("tasks") && _authz.Can("tasks", "view"))
                list.Add(CalendarEventKind.TaskDue);
            if (_modules.IsAvailable("clients") && _authz.Can("clients", "view"))
                list.Add(CalendarEventKind.PoaExpiry);
            if (_modules.IsAvailable("contracts") && _authz.Can("contracts", "view"))
            {
                list.Add(CalendarEventKind.ContractEnd);
                list.Add(CalendarEventKind.InstallmentDue);
            }
            return list;
        }
    }

    public async Task<IReadOnlyList<CalendarEvent>> GetEventsAsync(
        DateTime from, DateTime to, Guid? lawyerId, IReadOnlySet<CalendarEventKind>? kinds)
    {
        // Checked before any service is queried, so a user without calendar access is refused even
        // if they may view every source module.
        if (!_authz.Can("calendar", "view"))
            throw new PermissionDeniedException(_text.Get("Err_Forbidden"));

        var available = AvailableKinds;
        // A null set means every available kind; requested kinds the user may not see are dropped
        // silently.
        bool Wanted(CalendarEventKind k) =>
            available.Contains(k) && (kinds is null || kinds.Contains(k));

        var events = new List<CalendarEvent>();
        // Captured once so every session status and overdue flag in one result is judged against
        // the same moment.
        var now = DateTime.Now;

        // 1) الجلسات -----------------------------------------
        if (Wanted(CalendarEventKind.Session))
        {
            var list = await _sessions.SearchAsync(new SessionQuery
            {
                From = from, To = to, LawyerId = lawyerId,
            });
            foreach (var e in list)
            {
                events.Add(new CalendarEvent(
                    e.Session.Date, true, CalendarEventKind.Session,
                    $"{e.Case.Number} — {e.Case.Subject}", "",
                    e.Session.Id, e.Case.Id, e.Case.ClientId, e.Session.AttendingLawyerId,
                    e.Session.StatusAt(now), false));
            }
        }

        // 2) المهام -------------------------------------------
        if (Wanted(CalendarEventKind.TaskDue))
        {
            var list = await _tasks.SearchAsync(new TaskQuery
            {
                DueFrom = from, DueTo = to, AssigneeId = lawyerId,
            });
            foreach (var e in list)
            {
                // Relies on the due-date query returning only tasks that have a due date; task
                // events are all-day and carry the case number as subtitle.
                events.Add(new CalendarEvent(
                    e.Task.DueDate!.Value, false, CalendarEventKind.TaskDue,
                    e.Task.Title, e.Case?.Number ?? "",
                    e.Task.Id, e.Task.CaseId, e.Task.ClientId, e.Task.AssigneeId, null,
                    e.IsOverdue));
            }
        }

        // 3) انتهاء الوكالات ----------------------------------
        if (Wanted(CalendarEventKind.PoaExpiry) && lawyerId is null)
        {
            // Reached only when no lawyer filter is given; these events carry a null lawyer id.
            var poas = await _clients.GetPowersOfAttorneyExpiringBetweenAsync(from, to);
            foreach (var (p, c) in poas)
            {
                var d = p.ExpiryDate!.Value;
                events.Add(new CalendarEvent(
                    d, false, CalendarEventKind.PoaExpiry,
                    _text.Format("Calendar_PoaExpiry", c.NameAr), c.Number,
                    p.Id, null, c.Id, null, null));
            }
        }

        // 4) العقود والأقساط -----------------------------------
        if ((Wanted(CalendarEventKind.ContractEnd) || Wanted(CalendarEventKind.InstallmentDue)) && lawyerId is null)
        {
            var clientNames = await _clients.GetNamesAsync();
            // Every contract is fetched with an empty query and then filtered by date in memory,
            // so the cost follows the total contract count, not the range.
            var contracts = await _contracts.SearchAsync(new ContractQuery());

            foreach (var e in contracts)
            {
                if (e.Status == ContractStatus.Cancelled) continue;
                var clientName = clientNames.GetValueOrDefault(e.Contract.ClientId, "");

                // Compares whole days, so both ends are inclusive: from 1 March 10:00 to 31 March
                // 09:00 still includes an end date of 31 March 18:00.
                if (Wanted(CalendarEventKind.ContractEnd) &&
                    e.Contract.EndDate is { } end && end.Date >= from.Date && end.Date <= to.Date)
                {
                    events.Add(new CalendarEvent(
                        end, false, CalendarEventKind.ContractEnd,
                        _text.Format("Calendar_ContractEnd", e.Contract.Number), clientName,
                        e.Contract.Id, e.Contract.CaseId, e.Contract.ClientId, null, null));
                }

                if (Wanted(CalendarEventKind.InstallmentDue))
                {
                    // Only instalments with money still owed appear; fully paid ones are left out
                    // even inside the range.
                    foreach (var i in e.Installments.Where(i =>
                             i.Remaining > 0 &&
                             i.Installment.DueDate.Date >= from.Date &&
                             i.Installment.DueDate.Date <= to.Date))
                    {
                        // A partially paid instalment due yesterday is flagged overdue; one due
                        // today is not.
                        var overdue = (i.Status == InstallmentStatus.Overdue || i.Status == InstallmentStatus.PartiallyPaid)
                                      && i.Installment.DueDate.Date < now.Date;
                        events.Add(new CalendarEvent(
                            i.Installment.DueDate, false, CalendarEventKind.InstallmentDue,
                            _text.Format("Calendar_InstallmentDue", e.Contract.Number, Money.Format(i.Remaining)),
                            clientName,
                            e.Contract.Id, e.Contract.CaseId, e.Contract.ClientId, null, null, overdue));
                    }
                }
            }
        }

        // OrderBy is stable, so same-date events keep the build order: sessions, tasks, PoA
        // expiries, then contracts and instalments.
        return events.OrderBy(e => e.Date).ToList();
    }
}
