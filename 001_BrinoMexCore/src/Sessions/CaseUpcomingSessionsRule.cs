/*
 * Archive rule for cases. It returns one blocking message when the case has non-archived sessions
 * whose status at the current time is upcoming, and an empty list otherwise.
 */
using BrinoMex.Core.Abstractions;
using BrinoMex.Core.Cases;
using BrinoMex.Core.Common;

namespace BrinoMex.Core.Sessions;

/// <summary>Blocks archiving a case that still has an active, upcoming session
/// scheduled — sessions in any other status do not block, so closing a case
/// whose hearings already happened isn't blocked by a stale session row.</summary>
public sealed class CaseUpcomingSessionsRule(
    IRepository<CourtSession> sessions,
    ITextProvider text) : IArchiveRule<Case>
{
    public async Task<IReadOnlyList<string>> GetBlockersAsync(Case record)
    {
        var now = DateTime.Now;
        var upcoming = (await sessions.FindAsync(s => s.CaseId == record.Id))
            .Where(s => !s.IsArchived && s.StatusAt(now) == SessionStatus.Upcoming)
            .OrderBy(s => s.Date)
            .ToList();

        // The message carries the count and the earliest upcoming date. That date is taken from
        // the first element after sorting by Date and is formatted as day/month/year.
        return upcoming.Count == 0 ? [] : [text.Format("Block_CaseUpcomingSessions", upcoming.Count, upcoming[0].Date.ToString("dd/MM/yyyy"))];
    }
}
