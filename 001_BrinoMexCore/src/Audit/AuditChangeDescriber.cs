/*
 * Builds one readable line describing how a record changed between two snapshots of the same type.
 * DescribeAsync reads the public properties marked with AuditFieldAttribute and normalizes both
 * values before comparing them. Each changed pair goes through FormatAsync, which uses the text
 * provider for labels and translations, the lookup service for lookup ids and a named resolver for
 * other ids. A changed custom-field dictionary adds one generic entry. Entries are joined with a
 * middle dot, so no change yields an empty string.
 */
using System.Collections;
using System.Reflection;
using BrinoMex.Core.Abstractions;
using BrinoMex.Core.Common;
using BrinoMex.Core.Configuration;

namespace BrinoMex.Core.Audit;

// يصف الفرق بين حالتي السجل (قبل/بعد) اعتماداً على خصائص [AuditField] فقط،
// فيطبع أسماء الحقول المترجمة بدل أسماء الخصائص الإنجليزية.

public sealed class AuditChangeDescriber
{
    private readonly ITextProvider _text;
    private readonly ILookupService _lookups;
    /// <summary>
    /// Searched on each reference id by exact, case-sensitive Name match; the first match wins.
    /// </summary>
    private readonly IEnumerable<IAuditReferenceResolver> _resolvers;

    public AuditChangeDescriber(
        ITextProvider text,
        ILookupService lookups,
        IEnumerable<IAuditReferenceResolver> resolvers)
    {
        _text = text;
        _lookups = lookups;
        _resolvers = resolvers;
    }

    /// <summary>يعيد وصفاً مقروءاً: "عنوان الملف: أ ← ب · الحالة: أ ← ب".</summary>
    public async Task<string> DescribeAsync<T>(T before, T after) where T : class
    {
        List<string> parts = new();
        // Both arguments must be non-null, because GetValue reads each one as the target instance.
        foreach (PropertyInfo prop in typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            AuditFieldAttribute? attr = prop.GetCustomAttribute<AuditFieldAttribute>();
            if (attr is null) continue;

            object? oldValue = prop.GetValue(before);
            object? newValue = prop.GetValue(after);
            // Equals compares the boxed normalized values, so null, an empty string and a
            // whitespace string all match, and " abc " matches "abc".
            if (Equals(Normalize(oldValue), Normalize(newValue))) continue;

            string label = _text.Get(attr.LabelKey);
            // Sensitive fields report only that the label changed; their values are never
            // formatted or resolved.
            if (attr.Sensitive)
                parts.Add(_text.Format("Audit_FieldChangedHidden", label));
            else
                parts.Add(_text.Format("Audit_FieldChanged", label,
                    await FormatAsync(oldValue, attr), await FormatAsync(newValue, attr)));
        }

        // Custom fields are compared as a whole: {a:1} against {a:1, b:2} differs by count and
        // adds one entry without naming the key.
        if (before is IHasCustomFields cb && after is IHasCustomFields ca &&
            !SameDictionary(cb.CustomFields, ca.CustomFields))
        {
            parts.Add(_text.Get("Audit_CustomFieldsChanged"));
        }

        return string.Join(" · ", parts);
    }

    private static object? Normalize(object? v) => v switch
    {
        string s => string.IsNullOrWhiteSpace(s) ? null : s.Trim(),
        DateTime d => d.Date == d ? d.Date : d,
        _ => v
    };

    private async Task<string> FormatAsync(object? value, AuditFieldAttribute attr)
    {
        switch (value)
        {
            case null:
            // Null and blank strings both print as a dash, matching Normalize.
            case string s when string.IsNullOrWhiteSpace(s):
                return "—";
            case string s:
                return s.Trim();
            case bool b:
                return _text.Get(b ? "Common_Yes" : "Common_No");
            case DateTime d:
                // Midnight values drop the time part, and invariant culture keeps the output
                // independent of the UI language.
                return d.TimeOfDay == TimeSpan.Zero
                    ? d.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture)
                    : d.ToString("dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture);
            case decimal amount:
                // Three decimals with thousands separators: 1234.5 prints as 1,234.500.
                return amount.ToString("#,0.000", System.Globalization.CultureInfo.InvariantCulture);
            // When both LookupList and Reference are set, the Guid is resolved as a lookup because
            // this case is tested first; a missing item prints a dash.
            case Guid id when attr.LookupList is not null:
                LookupItem? item = await _lookups.GetItemAsync(attr.LookupList, id);
                return item?.DisplayName(_text.IsArabic) ?? "—";
            case Guid id when attr.Reference is not null:
                {
                    IAuditReferenceResolver? resolver = _resolvers.FirstOrDefault(r => r.Name == attr.Reference);
                    if (resolver is not null) return await resolver.ResolveAsync(id) ?? "—";
                    // With no resolver of that name, break falls through to the raw Guid text
                    // below.
                    break;
                }
            case Enum e:
                {
                    // وإن لم توجد ترجمة، يبقى الاسم الثابت لئلا
                    // يخرج وصف السجل فارغاً بسبب نسيان مفتاح ترجمة.
                    string key = $"Enum_{e.GetType().Name}_{e}";
                    string translated = _text.Get(key);
                    return translated == key ? e.ToString() : translated;
                }
        }
        // Remaining types, such as integers and unresolved Guids, use invariant ToString.
        return Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? "—";
    }

    private static bool SameDictionary(Dictionary<string, string> x, Dictionary<string, string> y)
        => x.Count == y.Count && x.All(kv => y.TryGetValue(kv.Key, out string? v) && v == kv.Value);
}
