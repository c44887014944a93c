/*
 * Builds display-ready models for calendar entries and grid days. An entry fixes its time, title,
 * detail line and colour once, when it is constructed. A day copies its entries into an observable
 * collection and works out a three-entry preview and an overflow flag from that collection.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrinoMex.App.Views.Dialogs;
using BrinoMex.Core.Calendar;

namespace BrinoMex.App.ViewModels.Modules;

public sealed record CalendarModeOption(CalendarMode Mode, string Name)
{
    /// <summary>
    /// Returns Name, so any control that shows the option object shows its display name.
    /// </summary>
    public override string ToString() => Name;
}

public sealed class CalendarEventViewModel
{
    public CalendarEventViewModel(CalendarEvent e, string kindText, string statusText)
    {
        Event = e;
        // Entries without a time get an empty string rather than midnight.
        Time = e.HasTime ? e.Date.ToString("HH:mm") : "";
        Title = e.Title;
        // Blank parts are dropped before joining, so no separator is doubled: kind "Hearing",
        // blank status and subtitle "Room 2" give "Hearing · Room 2".
        Detail = string.Join(" · ", new[] { kindText, statusText, e.Subtitle }.Where(s => !string.IsNullOrWhiteSpace(s)));
        // Kind is checked first, and tasks and instalments also depend on IsOverdue. Only the
        // remaining kinds fall through to SessionStatus, where any unlisted status gets the
        // default colour.
        Color = e.Kind == CalendarEventKind.PoaExpiry
            ? "#A8852F"
            : e.Kind == CalendarEventKind.TaskDue
                ? (e.IsOverdue ? "#B42318" : "#6D28D9")
                : e.Kind == CalendarEventKind.ContractEnd
                    ? "#0E7490"
                    : e.Kind == CalendarEventKind.InstallmentDue
                        ? (e.IsOverdue ? "#B42318" : "#B45309")
                        : e.SessionStatus switch
                        {
                            BrinoMex.Core.Sessions.SessionStatus.Upcoming => "#177245",
                            BrinoMex.Core.Sessions.SessionStatus.Unrecorded => "#B42318",
                            BrinoMex.Core.Sessions.SessionStatus.Cancelled => "#8A94A6",
                            _ => "#16325C",
                        };
    }

    public CalendarEvent Event { get; }
    public string Time { get; }
    public string Title { get; }
    public string Detail { get; }
    public string Color { get; }
}

public sealed class CalendarDayViewModel
{
    public CalendarDayViewModel(DateTime date, bool inRange, IEnumerable<CalendarEventViewModel> events)
    {
        Date = date;
        DayNumber = date.Day.ToString(CultureInfo.InvariantCulture);
        // Compared once at construction, so the flag stays as it was if the day changes while the
        // model is alive.
        IsToday = date.Date == DateTime.Today;
        InRange = inRange;
        Events = new ObservableCollection<CalendarEventViewModel>(events);
    }

    public DateTime Date { get; }
    public string DayNumber { get; }
    public bool IsToday { get; }
    public bool InRange { get; }
    public ObservableCollection<CalendarEventViewModel> Events { get; }
    /// <summary>
    /// With five events, HasMore is true and Preview yields the first three. Both read Events on
    /// each access, and neither raises a change notification.
    /// </summary>
    public bool HasMore => Events.Count > 3;
    public IEnumerable<CalendarEventViewModel> Preview => Events.Take(3);
    public string MoreText { get; init; } = "";
}
