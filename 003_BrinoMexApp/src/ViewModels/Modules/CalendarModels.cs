/*
 * Small enums and the sub-page loading contract shared by the calendar, generation and session
 * views.
 */
namespace BrinoMex.App.ViewModels.Modules;

/// <summary>月历的时间单位：月视图、周视图、日视图。</summary>
public enum CalendarMode { Month, Week, Day }

public enum GenerateTarget { Case, Client }

public interface ISubPage { Task LoadAsync(); }

/// <summary>日程的时间窗。</summary>
public enum SessionPeriod { Today, Week, Custom }
