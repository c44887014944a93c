/*
 * Immutable calendar entry; SessionStatus is filled only for session events, and IsOverdue
 * defaults to false.
 */
using BrinoMex.Core.Sessions;

namespace BrinoMex.Core.Calendar;

public sealed record CalendarEvent(
    DateTime Date, bool HasTime, CalendarEventKind Kind,
    string Title, string Subtitle,
    Guid RecordId, Guid? CaseId, Guid? ClientId, Guid? LawyerId,
    SessionStatus? SessionStatus, bool IsOverdue = false);
