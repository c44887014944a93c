/*
 * Builds the labelled rows of a detail page from a section's custom field definitions and stored
 * values. It refills observable row lists in place and formats optional dates as day/month/year
 * text.
 */
using BrinoMex.Core.CustomFields;

namespace BrinoMex.App.ViewModels.Modules;

/// <summary>
/// One labelled value on a record's detail page. A value with no label stands
/// on its own line — a block of text.
/// </summary>
public sealed record DetailField(string Label, string? Value)
{
    /// <summary>Gets a value indicating whether the Value is available.</summary>
    public bool HasValue => !string.IsNullOrWhiteSpace(Value);
}

/// <summary>Shared helpers for ViewModels that expose custom fields as detail rows.</summary>
public static class DetailFields
{
    /// <summary>The active — or still-holding-data — custom fields of a section, labelled and formatted.</summary>
    public static async Task<List<DetailField>> CustomAsync(ICustomFieldService service, string moduleKey,
        IReadOnlyDictionary<string, string?> values, bool arabic)
    {
        var result = new List<DetailField>();
        // Definitions are read in the order the service returns them, so that order becomes the
        // row order.
        foreach (var def in await service.GetDefinitionsAsync(moduleKey, true))
        {
            // Values are keyed by the definition id as a string. A missing key leaves raw null,
            // which is still passed to FormatValue.
            values.TryGetValue(def.Id.ToString(), out var raw);
            var shown = service.FormatValue(def, raw);
            // An active field always gets a row, even when blank. An inactive field appears only
            // while its formatted value is non-blank. For example, a retired field with a stored
            // value still shows, but one with no value is dropped.
            if (def.IsActive || !string.IsNullOrWhiteSpace(shown)) result.Add(new DetailField(def.Label(arabic), shown));
        }
        return result;
    }

    /// <summary>Replaces an observable field list with new rows.</summary>
    public static void Fill(this System.Collections.ObjectModel.ObservableCollection<DetailField> target, IEnumerable<DetailField> fields)
    {
        // Clearing and refilling keeps the same collection instance, so views bound to it stay
        // attached.
        target.Clear();
        foreach (var f in fields) target.Add(f);
    }

    /// <summary>Gets the date as text, or an empty string when there is none.</summary>
    public static string Date(DateTime? d) => d?.ToString("dd/MM/yyyy") is { } s ? s : "";
}
