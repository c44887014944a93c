/*
 * Defines the court session record, the filter used to search sessions, and two records that pair
 * a session with its case for agenda and printed roll lines. A session's state comes from
 * StatusAt, which checks cancellation first, then a recorded outcome, then the date against the
 * given moment. For example, an unrecorded 10:00 hearing is Upcoming at 09:00 and Unrecorded at
 * 11:00.
 */
using BrinoMex.Core.Abstractions;
using BrinoMex.Core.Common;

namespace BrinoMex.Core.Sessions;

// ── Session ─────────────────────────────────────────────────────────────

/// <summary>A court hearing.</summary>
[Collection("Sessions")]
public class CourtSession : BusinessRecord
{
    /// <summary>
    /// Links the hearing to its case. The dashboard counts rely on this id to apply case
    /// visibility.
    /// </summary>
    public Guid CaseId { get; set; }

    [AuditField("Field_SessionDate")] public DateTime Date { get; set; }
    /// <summary>
    /// The LookupList names here are the same keys that SessionLookupUsage switches on when
    /// counting items still in use.
    /// </summary>
    [AuditField("Field_Court", LookupList = "Courts")] public Guid? CourtId { get; set; }
    [AuditField("Field_Circuit", LookupList = "Circuits")] public Guid? CircuitId { get; set; }
    [AuditField("Field_SessionType", LookupList = "SessionTypes")] public Guid? TypeId { get; set; }
    [AuditField("Field_AttendingLawyer", Reference = "staff")] public Guid? AttendingLawyerId { get; set; }

    /// <summary>Court decision / minutes — empty means not yet held.</summary>
    [AuditField("Field_Outcome")] public string? Outcome { get; set; }
    [AuditField("Field_NextSessionDate")] public DateTime? NextSessionDate { get; set; }
    /// <summary>Next session created from <see cref="NextSessionDate"/>.</summary>
    public Guid? NextSessionId { get; set; }
    [AuditField("Field_Notes")] public string? Notes { get; set; }

    /// <summary>
    /// A cancelled session reports Cancelled even when it has an outcome, and the dashboard counts
    /// drop it.
    /// </summary>
    public bool IsCancelled { get; set; }
    public string? CancelReason { get; set; }
    public DateTime? CancelledAt { get; set; }

    /// <summary>Whether the hearing happened and was recorded.</summary>
    public bool HasOutcome => !string.IsNullOrWhiteSpace(Outcome);

    /// <summary>State as of <paramref name="now"/>.</summary>
    public SessionStatus StatusAt(DateTime now)
        => IsCancelled ? SessionStatus.Cancelled
        : HasOutcome ? SessionStatus.Held
        : Date >= now ? SessionStatus.Upcoming
        : SessionStatus.Unrecorded;
}

/// <summary>Filter for session search.</summary>
public sealed class SessionQuery
{
    public DateTime? From { get; set; }
    public DateTime? To { get; set; }
    public Guid? CaseId { get; set; }
    public Guid? LawyerId { get; set; }
    public Guid? CourtId { get; set; }
    public SessionStatus? Status { get; set; }
    /// <summary>
    /// Defaults to true, so a search includes cancelled sessions unless the caller sets it to
    /// false.
    /// </summary>
    public bool IncludeCancelled { get; set; } = true;
}

/// <summary>One agenda line: a session with its case context.</summary>
public sealed record SessionEntry(CourtSession Session, Cases.Case Case);

/// <summary>One printed day-roll line: a session with its case and party details.</summary>
public sealed record RollLine(CourtSession Session, Cases.Case Case,
    string? ClientName, string? Opponents, string? AutomatedNumber, string? PreviousDecision);
