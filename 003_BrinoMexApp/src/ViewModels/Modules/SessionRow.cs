/*
 * Turns session entries into display rows for the hearings list. BuildAsync loads courts,
 * circuits, session types and staff names once. It then builds each row from those lookups, the
 * client-name map and one shared clock reading. Each row exposes formatted text and the Can flags
 * that gate recording, cancelling and editing by status.
 */
using System.Linq;
using BrinoMex.Core.Cases;
using BrinoMex.Core.Configuration;
using BrinoMex.Core.Sessions;
using BrinoMex.Core.Staff;

namespace BrinoMex.App.ViewModels.Modules;

/// <summary>One hearing with its case, for the hearings list.</summary>
public sealed class SessionRow
{
    public required CourtSession Session { get; init; }
    public required Case Case { get; init; }
    public string DateText => Session.Date.ToString("dd/MM/yyyy");
    public string TimeText => Session.Date.ToString("HH:mm");
    public string CaseText => $"{Case.Number} — {Case.Subject}";
    public string ClientName { get; init; } = "";

    /// <summary>Court and circuit, joined for the list.</summary>
    public string CourtText { get; init; } = "";
    public string TypeName { get; init; } = "";
    public string LawyerName { get; init; } = "";

    /// <summary>Client, court, type and lawyer together, for the detail line.</summary>
    public string DetailText => string.Join(" · ",
        new[] { ClientName, CourtText, TypeName, LawyerName }.Where(x => !string.IsNullOrWhiteSpace(x)));

    public required SessionStatus Status { get; init; }
    public string StatusText { get; init; } = "";
    public string Outcome => Session.Outcome;

    /// <summary>Why the session was cancelled — empty for any other status.</summary>
    public string CancelReason => Session.CancelReason;

    /// <summary>
    /// Unlike cancelling, recording also accepts Unrecorded sessions.
    /// </summary>
    public bool CanRecord => Status is SessionStatus.Upcoming or SessionStatus.Unrecorded;

    /// <summary>Only an upcoming session can still be cancelled — a held hearing cannot un-happen.</summary>
    public bool CanCancel => Status is SessionStatus.Upcoming;

    /// <summary>
    /// Every status but Cancelled stays editable, including held sessions.
    /// </summary>
    public bool CanEdit => Status != SessionStatus.Cancelled;

    /// <summary>Resolve the lookups once for a whole page of sessions.</summary>
    public static async Task<List<SessionRow>> BuildAsync(
        IEnumerable<SessionEntry> entries,
        ILookupService lookups,
        IStaffService staff,
        IReadOnlyDictionary<Guid, string> clientNames,
        Func<string, string> t,
        bool arabic)
    {
        // Each list becomes a dictionary keyed by Id, so every row resolves its names by key; a
        // duplicate Id would make ToDictionary throw.
        var courts = (await lookups.GetItemsAsync("Courts", true)).ToDictionary(x => x.Id);
        var circuits = (await lookups.GetItemsAsync("Circuits", true)).ToDictionary(x => x.Id);
        var types = (await lookups.GetItemsAsync("SessionTypes", true)).ToDictionary(x => x.Id);
        var people = (await staff.GetOptionsAsync()).ToDictionary(x => x.Id, x => x.Name);
        // Read once, so every row's status is judged at the same instant.
        var now = DateTime.Now;

        var rows = new List<SessionRow>();
        foreach (var e in entries)
        {
            var s = e.Session;
            var lawyer = "";
            // A lawyer missing from the preloaded options is fetched by Id; if still not found,
            // the name stays empty.
            if (s.AttendingLawyerId is { } lid)
                lawyer = people.GetValueOrDefault(lid)
                    ?? (await staff.GetOptionsAsync(lid)).FirstOrDefault(x => x.Id == lid)?.Name ?? "";

            // Court and circuit are joined with " / " after dropping missing ones, so a session
            // with only a circuit shows just that circuit's name. Status and StatusText both use
            // the shared now, and the text is looked up under "SessionStatus_" plus the status
            // name.
            rows.Add(new()
            {
                Session = s,
                Case = e.Case,
                ClientName = clientNames.GetValueOrDefault(e.Case.ClientId, ""),
                CourtText = string.Join(" / ", new[]
                {
                    s.CourtId   is { } c && courts.TryGetValue(c, out var cv) ? cv.DisplayName(arabic) : "",
                    s.CircuitId is { } c2 && circuits.TryGetValue(c2, out var cc) ? cc.DisplayName(arabic) : "",
                }.Where(x => x.Length > 0)),
                TypeName = s.TypeId is { } t0 && types.TryGetValue(t0, out var tv) ? tv.DisplayName(arabic) : "",
                LawyerName = lawyer,
                Status = s.StatusAt(now),
                StatusText = t("SessionStatus_" + s.StatusAt(now)),
            });
        }
        return rows;
    }
}
