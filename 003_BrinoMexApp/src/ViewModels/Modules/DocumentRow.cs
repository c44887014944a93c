/*
 * Wraps a document search entry as a table row, exposing the strings the list displays and
 * exports. BuildAsync resolves type and client names once for the whole batch and stores them.
 * Title, case number, date, file name and the joined texts are recomputed from the entry on every
 * read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BrinoMex.Core.Configuration;
using BrinoMex.Core.Documents;

namespace BrinoMex.App.ViewModels.Modules;

/// <summary>سطر في جدول المستندات مع النصوص الجاهزة للعرض.</summary>
public sealed class DocumentRow
{
    public required DocumentEntry Entry { get; init; }

    public LegalDocument Document => Entry.Document;

    public string TypeName { get; init; } = "";
    public string ClientName { get; init; } = "";

    public string Title => Document.Title;
    public string CaseNumber => Entry.Case?.Number ?? "";
    /// <summary>
    /// In a custom format the slash is the culture's date separator, so the output follows the
    /// current culture.
    /// </summary>
    public string DateText => Document.Date.ToString("dd/MM/yyyy");

    /// <summary>الملف الحالي — المستند بلا ملف يعطي نص فارغ بدل استثناء.</summary>
    public string FileName => Document.Current?.File.OriginalName ?? "";

    public int VersionCount => Document.Versions.Count;
    public string VersionText { get; init; } = "";

    public bool IsArchived => Document.IsArchived;

    /// <summary>القضية والموكل في سطر واحد، اللي غيب منهم مهمل.</summary>
    public string LinkText => string.Join(" · ",
        new[] { CaseNumber, ClientName }.Where(x => x.Length > 0));

    /// <summary>
    /// Empty parts are dropped to avoid doubled separators; a single-version document with no case
    /// or client shows only type and date.
    /// </summary>
    public string DetailText => string.Join(" · ",
        new[] { TypeName, DateText, LinkText, VersionText }.Where(x => x.Length > 0));

    /// <summary>نبني السطور دفعة وحدة — أسماء الأنواع ما تقرأ إلا مرة وحدة.</summary>
    public static async Task<List<DocumentRow>> BuildAsync(
        IEnumerable<DocumentEntry> entries, ILookupService lookups,
        IReadOnlyDictionary<Guid, string> clientNames, Func<string, object[], string> format,
        bool arabic)
    {
        // Keyed by item Id; ToDictionary throws if the lookup returns the same Id twice.
        var types = (await lookups.GetItemsAsync("DocumentTypes", true)).ToDictionary(i => i.Id);

        // A type or client id missing from its map gives an empty name. VersionText stays empty
        // for one version or none, and otherwise the count (for example 3) is formatted into
        // "Documents_VersionCount".
        return entries.Select(e => new DocumentRow
        {
            Entry = e,
            TypeName = e.Document.TypeId is { } t && types.TryGetValue(t, out var i)
                ? i.DisplayName(arabic) : "",
            ClientName = e.Document.ClientId is { } c
                ? clientNames.GetValueOrDefault(c, "") : "",
            VersionText = e.Document.Versions.Count > 1
                ? format("Documents_VersionCount", new object[] { e.Document.Versions.Count }) : ""
        }).ToList();
    }
}
