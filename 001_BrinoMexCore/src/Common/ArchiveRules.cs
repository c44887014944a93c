/*
 * Gathers the reasons that block archiving a business record from a set of rules, and sets or
 * clears a record's archive fields. Archive does not call CollectAsync itself.
 */
namespace BrinoMex.Core.Common;

public static class ArchiveRules
{
    /// <summary>
    /// Each rule is awaited in turn, so blockers come out in rule order. An empty list means no
    /// rule objected.
    /// </summary>
    public static async Task<List<string>> CollectAsync<T>(IEnumerable<IArchiveRule<T>> rules, T record) where T : BusinessRecord
    {
        var blockers = new List<string>();
        foreach (var r in rules)
        {
            blockers.AddRange(await r.GetBlockersAsync(record));
        }

        return blockers;
    }

    public static void Archive(IArchivable record, Guid? userId, string? reason)
    {
        record.IsArchived = true;
        record.ArchivedAt = DateTime.Now;
        record.ArchivedBy = userId;
        // A blank or whitespace reason is stored as null. Any other reason is trimmed.
        record.ArchiveReason = string.IsNullOrWhiteSpace(reason) ? null : reason.Trim();
    }

    public static void Restore(IArchivable record)
    {
        record.IsArchived = false;
        record.ArchivedAt = null;
        record.ArchivedBy = null;
        record.ArchiveReason = null;
    }
}
