/*
 * Computes the session dashboard cards and the reminder for tomorrow's hearings. The three session
 * cards share SessionCounts.VisibleAsync, which applies the user's case access filter, so every
 * count reflects only what the current user may see. The open-cases card filters on its own
 * because it counts cases rather than sessions. The reminder goes through the session service
 * search instead of the repositories.
 */
using BrinoMex.Core.Abstractions;
using BrinoMex.Core.Cases;
using BrinoMex.Core.Configuration;
using BrinoMex.Core.Dashboard;
using BrinoMex.Core.Notifications;
using BrinoMex.Core.Security;

namespace BrinoMex.Core.Sessions;

/// <summary>Sessions visible to the current user — same case-visibility rule as everywhere else.</summary>
internal static class SessionCounts
{
    /// <summary>
    /// Loads all cases and all sessions and filters them in memory. A session is kept only if it is
    /// neither archived nor cancelled, and only if its case passes the access filter and is not
    /// archived.
    /// </summary>
    public static async Task<List<CourtSession>> VisibleAsync(
        IRepository<CourtSession> sessions, IRepository<Cases.Case> cases, ICaseAccessPolicy access)
    {
        var filter = await access.GetFilterAsync();
        // A hash set of visible case ids lets each session check be a constant-time lookup.
        var visible = (await cases.GetAllAsync()).Where(c => filter(c) && !c.IsArchived).Select(c => c.Id).ToHashSet();
        return (await sessions.GetAllAsync()).Where(s => !s.IsArchived && !s.IsCancelled && visible.Contains(s.CaseId)).ToList();
    }
}

/// <summary>Today's sessions card.</summary>
public sealed class TodaySessionsCard : IDashboardCardProvider
{
    private readonly IRepository<CourtSession> _sessions;
    private readonly IRepository<Cases.Case> _cases;
    private readonly ICaseAccessPolicy _access;
    private readonly ITextProvider _text;

    public TodaySessionsCard(IRepository<CourtSession> sessions, IRepository<Cases.Case> cases,
        ICaseAccessPolicy access, ITextProvider text)
    {
        _sessions = sessions; _cases = cases; _access = access; _text = text;
    }

    public string Key => "sessions.today";
    public string TitleAr => "جلسات اليوم";
    public string TitleEn => "Today's Sessions";
    public string Icon => "\uE916";
    public string ModuleKey => "sessions";
    public string? RequiredPermission => null;

    public async Task<DashboardCardValue> ComputeAsync(CancellationToken ct = default)
    {
        // Only the calendar day is compared, so a hearing at any time today counts. The detail
        // line reports how many of those hearings already have an outcome: for example, 4 hearings
        // today with 1 recorded shows 4, with the text formatted with 1.
        var today = (await SessionCounts.VisibleAsync(_sessions, _cases, _access))
            .Where(s => s.Date.Date == DateTime.Today).ToList();
        return new DashboardCardValue(
            today.Count.ToString(),
            _text.Format("Card_SessionsHeld", today.Count(s => s.HasOutcome)));
    }
}

/// <summary>Tomorrow's sessions card.</summary>
public sealed class TomorrowSessionsCard : IDashboardCardProvider
{
    private readonly IRepository<CourtSession> _sessions;
    private readonly IRepository<Cases.Case> _cases;
    private readonly ICaseAccessPolicy _access;

    public TomorrowSessionsCard(IRepository<CourtSession> sessions, IRepository<Cases.Case> cases, ICaseAccessPolicy access)
    {
        _sessions = sessions; _cases = cases; _access = access;
    }

    public string Key => "sessions.tomorrow";
    public string TitleAr => "جلسات الغد";
    public string TitleEn => "Tomorrow's Sessions";
    public string Icon => "\uE787";
    public string ModuleKey => "sessions";
    public string? RequiredPermission => null;

    public async Task<DashboardCardValue> ComputeAsync(CancellationToken ct = default)
    {
        // Tomorrow is midnight of the next local day, which matches the Date.Date comparison. The
        // detail shows that date as day/month/year.
        var tomorrow = DateTime.Today.AddDays(1);
        var count = (await SessionCounts.VisibleAsync(_sessions, _cases, _access)).Count(s => s.Date.Date == tomorrow);
        return new DashboardCardValue(count.ToString(), tomorrow.ToString("dd/MM/yyyy"));
    }
}

/// <summary>Sessions whose date has passed with no outcome recorded — need recording.</summary>
public sealed class UnrecordedSessionsCard : IDashboardCardProvider
{
    private readonly IRepository<CourtSession> _sessions;
    private readonly IRepository<Cases.Case> _cases;
    private readonly ICaseAccessPolicy _access;
    private readonly ITextProvider _text;

    public UnrecordedSessionsCard(IRepository<CourtSession> sessions, IRepository<Cases.Case> cases,
        ICaseAccessPolicy access, ITextProvider text)
    {
        _sessions = sessions; _cases = cases; _access = access; _text = text;
    }

    public string Key => "sessions.unrecorded";
    public string TitleAr => "جلسات بلا قرار";
    public string TitleEn => "Sessions Without Decision";
    public string Icon => "\uE7BA"; // Warning
    public string ModuleKey => "sessions";
    public string? RequiredPermission => null;

    public async Task<DashboardCardValue> ComputeAsync(CancellationToken ct = default)
    {
        var unrecorded = (await SessionCounts.VisibleAsync(_sessions, _cases, _access))
            .Where(s => !s.HasOutcome && s.Date.Date < DateTime.Today).ToList();
        return new DashboardCardValue(unrecorded.Count.ToString(), _text.Get("Card_UnrecordedDetail"));
    }
}

/// <summary>Open cases that have no upcoming session — risk of missing a hearing.</summary>
public sealed class CasesWithoutSessionCard : IDashboardCardProvider
{
    private readonly IRepository<CourtSession> _sessions;
    private readonly IRepository<Cases.Case> _cases;
    private readonly ILookupService _lookups;
    private readonly ICaseAccessPolicy _access;
    private readonly ITextProvider _text;

    public CasesWithoutSessionCard(IRepository<CourtSession> sessions, IRepository<Cases.Case> cases,
        ILookupService lookups, ICaseAccessPolicy access, ITextProvider text)
    {
        _sessions = sessions; _cases = cases; _lookups = lookups; _access = access; _text = text;
    }

    public string Key => "cases.no_upcoming_session";
    public string TitleAr => "قضايا بلا جلسة قادمة";
    public string TitleEn => "Cases Without Upcoming Session";
    public string Icon => "\uE8B7";
    public string ModuleKey => "cases";
    public string? RequiredPermission => null;

    public async Task<DashboardCardValue> ComputeAsync(CancellationToken ct = default)
    {
        var filter = await _access.GetFilterAsync();
        // Final statuses are taken from active CaseStatuses items only. A case in a final status
        // is treated as closed and left out.
        var finals = (await _lookups.GetItemsAsync("CaseStatuses", includeInactive: false))
            .Where(s => s.IsFinal).Select(s => s.Id).ToHashSet();
        var open = (await _cases.GetAllAsync()).Where(c => filter(c) && !c.IsArchived && !finals.Contains(c.StatusId ?? Guid.Empty)).ToList();

        // A single timestamp is used for every session, so all statuses are judged against the
        // same moment. Upcoming means not cancelled, no outcome, and dated at or after now, so a
        // hearing later today still counts.
        var now = DateTime.Now;
        var withUpcoming = (await _sessions.GetAllAsync())
            .Where(s => !s.IsArchived && s.StatusAt(now) == SessionStatus.Upcoming)
            .Select(s => s.CaseId).ToHashSet();

        // For example, 10 open cases of which 7 have an upcoming session gives 3, with the detail
        // text formatted with 10.
        var without = open.Count(c => !withUpcoming.Contains(c.Id));
        return new DashboardCardValue(without.ToString(), _text.Format("Card_OfOpenCases", open.Count));
    }
}

/// <summary>Reminds the user of tomorrow's sessions.</summary>
public sealed class TomorrowSessionsNotifications : INotificationGenerator
{
    private readonly ISessionService _sessions;
    private readonly IAuthorizationService _authz;
    private readonly Modules.IModuleService _modules;
    private readonly ITextProvider _text;

    public TomorrowSessionsNotifications(ISessionService sessions, IAuthorizationService authz,
        Modules.IModuleService modules, ITextProvider text)
    { _sessions = sessions; _authz = authz; _modules = modules; _text = text; }

    public async Task GenerateAsync(CurrentUserInfo user, INotificationService notifications)
    {
        // No reminder is produced when the sessions module is unavailable or the user cannot view
        // sessions.
        if (!_modules.IsAvailable("sessions") || !_authz.Can("sessions", "view")) return;
        var tomorrow = DateTime.Today.AddDays(1);
        // From and To are both set to tomorrow, so the search covers that single day. Cancelled
        // sessions are excluded explicitly because IncludeCancelled defaults to true.
        var list = await _sessions.SearchAsync(new SessionQuery { From = tomorrow, To = tomorrow, IncludeCancelled = false });
        if (list.Count == 0) return;
        // Only the first five sessions are listed, each as case number and time. The title is
        // still formatted with the full count.
        var cases = string.Join("، ", list.Take(5).Select(e => $"{e.Case.Number} ({e.Session.Date:HH:mm})"));
        // The key is built from tomorrow's date in yyyyMMdd form and is passed to AddOnceAsync
        // along with the user id, so each user gets one key per day.
        await notifications.AddOnceAsync(user.User.Id, $"sessions-tomorrow:{tomorrow:yyyyMMdd}",
            _text.Format("Notif_SessionsTomorrowTitle", list.Count), cases,
            NotificationSeverity.Info, "sessions");
    }
}
