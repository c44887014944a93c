/*
 * Court hearing contracts: hearings are searched, created, updated, given an outcome or cancelled.
 * The roll lists one day's hearings, optionally narrowed to a lawyer and a court.
 */
using BrinoMex.Core.Common;

namespace BrinoMex.Core.Sessions;

/** Stav jednání. */
public enum SessionStatus
{
    Upcoming,
    Held,
    Unrecorded,
    Cancelled,
}

public interface ISessionService
{
    Task<IReadOnlyList<SessionEntry>> SearchAsync(SessionQuery query);
    Task<SessionEntry?> GetAsync(Guid id);
    Task<OperationResult<CourtSession>> CreateAsync(CourtSession session);
    Task<OperationResult> UpdateAsync(CourtSession session);
    /// <summary>
    /// nextSessionDate is optional, and a successful result carries a CourtSession rather than a
    /// bare result.
    /// </summary>
    Task<OperationResult<CourtSession>> RecordOutcomeAsync(Guid id, string outcome, DateTime? nextSessionDate);
    Task<OperationResult> CancelAsync(Guid id, string reason);
    Task<IReadOnlyList<RollLine>> GetRollAsync(DateTime day, Guid? lawyerId, Guid? courtId);
}
