/*
 * Turns task entries into display rows for the task board, resolving status, priority and type
 * codes, assignee and client names into text once per batch. BuildAsync loads the three lookup
 * lists and the staff options up front, then fills each row's init-only name and color fields. The
 * remaining properties read straight from the wrapped entry. CaseChoice and SessionChoice are
 * small records for selectable entries whose display text is their name and whose Id is nullable.
 */
using BrinoMex.Core.Configuration;
using BrinoMex.Core.Staff;
using BrinoMex.Core.Tasks;

namespace BrinoMex.App.ViewModels.Modules;

/// <summary>
/// One Ù…Ù‡Ù…Ù‘Ø© Ù…Ø¹Ø±ÙˆØ¶Ø© ÙÙŠ Ù„ÙˆØ­Ø© Ø§Ù„Ù…Ù‡Ø§Ù… â€” ØµÙ Ø¹Ø±Ø¶ Ø¬Ø§Ù‡Ø² (ÙÙƒÙˆÙƒ Ø£Ø³Ù…Ø§Ø¡ Ø§Ù„Ø­Ø§Ù„Ø© ÙˆØ§Ù„Ø£ÙˆÙ„ÙˆÙŠØ©
/// ÙˆØ§Ù„Ù†ÙˆØ¹ ÙˆØ§Ù„Ù…Ø³Ø¤ÙˆÙ„ ÙˆØ§Ù„Ù…ÙˆÙƒÙ‘Ù„ÙˆÙ†).
/// </summary>
public sealed class TaskRow
{
    /// <summary>
    /// Must be set at construction; every computed property below reads through it, so it is never
    /// null on a built row.
    /// </summary>
    public required TaskEntry Entry { get; init; }

    public OfficeTask Task => Entry.Task;

    public string Title => Task.Title;

    public string Description => Task.Description;

    /// <summary>Ø§Ù„Ø­Ø§Ù„Ø© â€” Ø§Ø³Ù… Ø§Ù„Ø¹Ø±Ø¶ Ø¨Ø§Ù„ÙØ±ÙˆØ¹ØŒ Ù„ÙˆÙ† Ù…Ù† Ø§Ù„Ù‚Ø§Ø¦Ù…Ø©.</summary>
    public string StatusName { get; init; } = "";

    public string? StatusColor { get; init; }

    /// <summary>Ø§Ù„Ø£ÙˆÙ„ÙˆÙŠØ© â€” Ø§Ø³Ù… + Ù„ÙˆÙ† Ù…Ù† Ø§Ù„Ù‚Ø§Ø¦Ù…Ø©.</summary>
    public string PriorityName { get; init; } = "";

    public string? PriorityColor { get; init; }

    /// <summary>Ø§Ù„Ù†ÙˆØ¹ Ù…Ù† Ø§Ù„Ù‚Ø§Ø¦Ù…Ø©.</summary>
    public string TypeName { get; init; } = "";

    /// <summary>ظ…ظˆظƒظ‘ظ„/ظ…ط³ط¤ظˆظ„ ط§ظ„ظ‚ط¶ظٹط© ط§ظ„ظ…ط±طھط¨ط·ط© (ط§ظ„ظ…طµط¯ط± ظ„ظ„ظ…ظ‡ظ…ظ‘ط©).</summary>
    public string CaseNumber => Entry.Case?.Number ?? "";

    /// <summary>ظ…ظˆظƒظ‘ظ„ظˆ ط§ظ„ظ‚ط¶ظٹط© ط§ظ„ظ†طµظٹ ظ…ظ† ط§ظ„ظˆط§ط¬ظ‡ط© ط§ظ„ظ…ط±ظƒط²ظٹط© (ط¨ظ„ط§ ط¹ظˆط¯ط©) â€” ظپط§ط±ط؛.</summary>
    public string AssigneeName { get; init; } = "";

    public string ClientName { get; init; } = "";

    /// <summary>
    /// Shows day/month/four-digit year, or an empty string when the task has no due date.
    /// </summary>
    public string DueText => Task.DueDate?.ToString("dd/MM/yyyy") ?? "";

    public bool IsOverdue => Entry.IsOverdue;

    public bool IsFinal => Entry.IsFinal;

    public bool IsArchived => Task.IsArchived;

    /// <summary>
    /// Completion is offered only while the task is neither final nor archived.
    /// </summary>
    public bool CanComplete => !IsFinal && !IsArchived;

    public bool HasCase => Entry.Case != null;

    /// <summary>Ø³Ø·Ø± Ø§Ù„ØªÙØ§ØµÙŠÙ„ Ù…Ù†Ø³Ù‘Ù‚Ù‹Ø§ ÙÙŠ Ø§Ù„Ù…Ù†Ø´Ø¦ â€” Ø§Ù„Ù†ÙˆØ¹ / Ø§Ù„Ù…Ø³Ø¤ÙˆÙ„ / Ø§Ù„Ù‚Ø¶ÙŠØ© / Ø§Ù„Ù…ÙˆÙƒÙ‘Ù„.</summary>
    public string DetailText => string.Join(" · ",
        new[] { TypeName, AssigneeName, CaseNumber, ClientName }.Where(x => !string.IsNullOrWhiteSpace(x)));

    /// <summary>ينشئ صفوف العرض لسجلات المهام مع فك كل رموز القوائم دفعة واحدة.</summary>
    public static async Task<List<TaskRow>> BuildAsync(
        IEnumerable<TaskEntry> entries,
        ILookupService lookups,
        IStaffService staff,
        IReadOnlyDictionary<Guid, string> clientNames,
        bool arabic)
    {
        // Keys each lookup list by Id so every row resolves its code with one dictionary lookup; a
        // duplicate Id would make ToDictionary throw.
        async Task<Dictionary<Guid, LookupItem>> LoadAsync(string key) =>
            (await lookups.GetItemsAsync(key, true)).ToDictionary(i => i.Id);

        var statuses = await LoadAsync("TaskStatuses");
        var priorities = await LoadAsync("TaskPriorities");
        var types = await LoadAsync("TaskTypes");
        // Staff options are fetched once for the whole batch; an assignee missing here is looked
        // up individually below.
        var people = (await staff.GetOptionsAsync()).ToDictionary(s => s.Id, s => s.Name);
        var list = new List<TaskRow>();
        foreach (var e in entries)
        {
            var t = e.Task;
            string? assignee = null;
            // The per-id GetOptionsAsync call runs only when the bulk list lacks the assignee; if
            // it still isn't found, the name stays null and the row shows "".
            if (t.AssigneeId is { } aid && !people.TryGetValue(aid, out assignee))
                assignee = (await staff.GetOptionsAsync(aid)).FirstOrDefault(o => o.Id == aid)?.Name;
            // A null StatusId is looked up as Guid.Empty; a miss leaves st null, so the row gets
            // an empty name and a null color.
            statuses.TryGetValue(t.StatusId ?? Guid.Empty, out var st);
            priorities.TryGetValue(t.PriorityId ?? Guid.Empty, out var pr);
            list.Add(new TaskRow
            {
                Entry = e,
                StatusName = st?.DisplayName(arabic) ?? "",
                StatusColor = st?.Color,
                PriorityName = pr?.DisplayName(arabic) ?? "",
                PriorityColor = pr?.Color,
                TypeName = t.TypeId is { } tid && types.TryGetValue(tid, out var ty) ? ty.DisplayName(arabic) : "",
                AssigneeName = assignee ?? "",
                ClientName = t.ClientId is { } cid ? clientNames.GetValueOrDefault(cid, "") : "",
            });
        }
        // Rows keep the same order as the incoming entries.
        return list;
    }
}

/// <summary>ÙƒØ§Ø¦Ù† ÙˆÙ‡Ù…ÙŠ Ù„Ø®ÙŠØ§Ø± Â«Ø¨Ù„Ø§ Ù‚Ø¶ÙŠØ©Â» ÙÙŠ Ù…Ù†Ø³Ù‘Ù‚ Ø±Ø¨Ø· Ø§Ù„Ù‚Ø¶ÙŠØ©.</summary>
public sealed record CaseChoice(Guid? Id, string Name)
{
    /// <summary>
    /// Returning Name lets a combo box display the choice without an item template.
    /// </summary>
    public override string ToString() => Name;
}

/// <summary>ÙƒØ§Ø¦Ù† ÙˆÙ‡Ù…ÙŠ Ù„Ø®ÙŠØ§Ø± Â«Ø¨Ù„Ø§ Ø¬Ù„Ø³Ø©Â» ÙÙŠ Ù…Ù†Ø³Ù‘Ù‚ Ø±Ø¨Ø· Ø§Ù„Ø¬Ù„Ø³Ø©.</summary>
public sealed record SessionChoice(Guid? Id, string Name)
{
    /// <summary>
    /// Same as CaseChoice: the name is the displayed text.
    /// </summary>
    public override string ToString() => Name;
}
