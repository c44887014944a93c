/*
 * Defines the task record, the list filter and the joined row that task searches return, plus
 * three consumers of ITaskService. Both dashboard cards and the notice generator send a TaskQuery
 * with only a named view (Overdue or Mine) through SearchAsync. They then count or filter the
 * TaskEntry rows that come back, so what counts as overdue or as mine is decided by the service,
 * not here. The cards turn those counts into display text through ITextProvider. The generator
 * posts a notice keyed by the current day.
 */
using BrinoMex.Core.Abstractions;
using BrinoMex.Core.Cases;
using BrinoMex.Core.Common;
using BrinoMex.Core.Configuration;
using BrinoMex.Core.Dashboard;
using BrinoMex.Core.Modules;
using BrinoMex.Core.Notifications;
using BrinoMex.Core.Security;
using BrinoMex.Core.Staff;

namespace BrinoMex.Core.Tasks;

/// <summary>An office task / errand — what a lawyer must follow up on, tied to a Case or a Client, with a Status,
/// Priority, a Type, an assignee (a <see cref="StaffMember">staff member</see>) and a due date. A Session-driven task
/// can carry the <see cref="SessionId"/>.</summary>
[Collection("Tasks")]
public class OfficeTask : BusinessRecord
{
    [AuditField("Field_Title")] public string Title { get; set; } = "";

    /// <summary>
    /// Type, priority and status hold Ids of rows in the named lookup lists, and TaskLookupUsage
    /// counts these fields to keep those rows from being deleted.
    /// </summary>
    [AuditField("Field_TaskType", LookupList = "TaskTypes")]     public Guid? TypeId { get; set; }
    [AuditField("Field_Priority", LookupList = "TaskPriorities")] public Guid? PriorityId { get; set; }
    /// <summary>
    /// Whether a status is final comes from the lookup row's IsFinal flag, not from this record.
    /// The archive guards in OpenTasks treat a null StatusId as open.
    /// </summary>
    [AuditField("Field_TaskStatus", LookupList = "TaskStatuses")]   public Guid? StatusId { get; set; }

    /// <summary>
    /// StaffOpenTasksRule matches on AssigneeId when a staff member is archived.
    /// </summary>
    [AuditField("Field_AssignedTo", Reference = "staff")] public Guid? AssigneeId { get; set; }

    [AuditField("Field_DueDate")] public DateTime? DueDate { get; set; }

    /// <summary>
    /// CaseOpenTasksRule matches on CaseId. Nothing here requires a task to have a case or a
    /// client, so it may have both, one or neither.
    /// </summary>
    [AuditField("Field_Case",   Reference = "case")]   public Guid? CaseId { get; set; }
    [AuditField("Field_Client", Reference = "client")] public Guid? ClientId { get; set; }
    public Guid? SessionId { get; set; }

    [AuditField("Field_Description")] public string? Description { get; set; }

    public DateTime? CompletedAt { get; set; }
}

/// <summary>Filter for the tasks list. See <see cref="ITaskService"/>.</summary>
public sealed class TaskQuery
{
    /// <summary>
    /// The cards and the notice set only View and leave every other filter at its default.
    /// </summary>
    public TaskView View { get; set; }
    public string? Search { get; set; }

    public Guid? StatusId { get; set; }
    public Guid? PriorityId { get; set; }
    public Guid? AssigneeId { get; set; }
    public Guid? CaseId { get; set; }
    public Guid? ClientId { get; set; }

    /// <summary>Show tasks whose status counts as final.</summary>
    public bool IncludeFinal { get; set; }

    /// <summary>Show archived tasks.</summary>
    public bool IncludeArchived { get; set; }

    /// <summary>Due on or after this day.</summary>
    public DateTime? DueFrom { get; set; }

    /// <summary>Due on or before this day.</summary>
    public DateTime? DueTo { get; set; }
}

/// <summary>A task joined with the reference data the UI shows: the record itself, whether its status counts as
/// final, whether it is overdue, and the case it belongs to (if any).</summary>
public sealed record TaskEntry(OfficeTask Task, bool IsFinal, bool IsOverdue, Case? Case);

/// <summary>The "Overdue Tasks" dashboard card: the number of tasks past their due date.</summary>
public sealed class OverdueTasksCard : IDashboardCardProvider
{
    private readonly ITaskService _tasks;
    private readonly ITextProvider _text;

    public OverdueTasksCard(ITaskService tasks, ITextProvider text) { _tasks = tasks; _text = text; }

    public string Key => "tasks.overdue";
    public string TitleAr => "المهام المتأخرة";
    public string TitleEn => "Overdue Tasks";
    public string Icon => "\uE7BA";
    public string ModuleKey => "tasks";
    public string? RequiredPermission => null;

    public async Task<DashboardCardValue> ComputeAsync(CancellationToken ct = default)
    {
        // Only the Count of the results is used, and the detail line is a fixed text that does not
        // change with the number found.
        var overdue = await _tasks.SearchAsync(new TaskQuery { View = TaskView.Overdue });
        return new DashboardCardValue(overdue.Count.ToString(), _text.Get("Card_OverdueTasksDetail"));
    }
}

/// <summary>The "My Tasks Today" dashboard card: the current user's tasks due today.</summary>
public sealed class MyTasksTodayCard : IDashboardCardProvider
{
    private readonly ITaskService _tasks;
    private readonly ICaseAccessPolicy _access;
    private readonly ITextProvider _text;

    public MyTasksTodayCard(ITaskService tasks, ICaseAccessPolicy access, ITextProvider text)
    {
        _tasks = tasks; _access = access; _text = text;
    }

    public string Key => "tasks.mine_today";
    public string TitleAr => "مهامي اليوم";
    public string TitleEn => "My Tasks Today";
    public string Icon => "\uE73A";
    public string ModuleKey => "tasks";
    public string? RequiredPermission => null;

    public async Task<DashboardCardValue> ComputeAsync(CancellationToken ct = default)
    {
        // The user must be linked to a staff member. Without that link the card shows a dash and
        // an explanatory line and skips the search.
        var self = await _access.CurrentStaffIdAsync();
        if (self is null)
            return new DashboardCardValue("—", _text.Get("Card_NoStaffLink"));

        var mine = await _tasks.SearchAsync(new TaskQuery { View = TaskView.Mine });
        // Compares the calendar date of DueDate with the local date of today, ignoring the time of
        // day. A task due today at 23:00 counts, one due yesterday does not, and tasks with no due
        // date are skipped.
        var today = mine.Count(e => e.Task.DueDate is { } d && d.Date == DateTime.Today);
        // The main figure is the count due today, while the detail is formatted with the whole
        // Mine count. For example, five Mine tasks with two due today show 2, with a detail built
        // from 5.
        return new DashboardCardValue(today.ToString(), _text.Format("Card_MyOpenTasks", mine.Count));
    }
}

/// <summary>Generates a notification when the current user has overdue tasks — once per day. Silent when the user
/// has none.</summary>
public sealed class OverdueTasksNotifications : INotificationGenerator
{
    private readonly IServiceProvider _services;
    private readonly IAuthorizationService _authz;
    private readonly IModuleService _modules;
    private readonly ITextProvider _text;

    public OverdueTasksNotifications(IServiceProvider services, IAuthorizationService authz,
        IModuleService modules, ITextProvider text)
    { _services = services; _authz = authz; _modules = modules; _text = text; }

    public async Task GenerateAsync(CurrentUserInfo? user, INotificationService notifications)
    {
        // Returns without a notice when the tasks module is unavailable or the user lacks view
        // permission, so the search below never runs for them.
        if (!_modules.IsAvailable("tasks") || !_authz.Can("tasks", "view")) return;

        // ITaskService is resolved from the provider at call time instead of through the
        // constructor. If it is not registered, this throws rather than returning silently.
        var tasks = (ITaskService)(_services.GetService(typeof(ITaskService)) ?? throw new InvalidOperationException("ITaskService is not registered"));
        var mine = await tasks.SearchAsync(new TaskQuery { View = TaskView.Mine });
        // Overdue here means the IsOverdue flag on each entry from the Mine view, so only the
        // user's own overdue tasks are reported.
        var overdue = mine.Where(e => e.IsOverdue).ToList();
        if (overdue.Count == 0) return;

        // The preview holds at most five titles joined with an Arabic comma, while the title
        // carries the full count. With eight overdue tasks the title reports 8 and the preview
        // names five.
        var preview = string.Join("، ", overdue.Take(5).Select(e => e.Task.Title));
        // The key embeds today's date as yyyyMMdd, so every run on the same day passes the same
        // key to AddOnceAsync and the next day brings a new one.
        await notifications.AddOnceAsync(user!.User.Id,
            $"tasks-overdue:{DateTime.Today:yyyyMMdd}",
            _text.Format("Notif_TasksOverdueTitle", overdue.Count),
            preview, NotificationSeverity.Warning, "tasks");
    }
}
