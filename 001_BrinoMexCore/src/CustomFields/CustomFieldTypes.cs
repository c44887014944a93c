/*
 * Describes custom field definitions, the container that holds them, and the fixed text encoding
 * of field values. A definition carries its type, options and form order. Clone gives a copy whose
 * option list can be edited without touching the original. The codec converts numbers, dates and
 * booleans to culture-independent strings and back, returning null instead of throwing on
 * unreadable input.
 */
namespace BrinoMex.Core.CustomFields;

/// <summary>
/// تعريف حقل مخصص واحد: نوعه وخياراته وترتيبه داخل نموذجه.
/// </summary>
public class CustomFieldDefinition
{
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>
    /// المديول الذي ينتمي إليه الحقل، قيمة نصية.
    /// </summary>
    public string ModuleKey { get; set; } = "";
    public string LabelAr { get; set; } = "";
    public string LabelEn { get; set; } = "";
    public bool IsActive { get; set; } = true;
    public CustomFieldType FieldType { get; set; }
    public bool IsRequired { get; set; }
    public List<CustomFieldOption> Options { get; set; } = new();

    /// <summary>ترتيب الحقل داخل نموذجه.</summary>
    public int SortOrder { get; set; }
    /// <summary>
    /// Taken from the local clock at construction, not UTC.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.Now;

    /// <summary>وقت آخر تعديل على الحقل، إن وُجد.</summary>
    public DateTime? UpdatedAt { get; set; }

    /// <summary>النص المعروض بحسب اللغة.</summary>
    public string Label(bool arabic) => !arabic && !string.IsNullOrWhiteSpace(LabelEn) ? LabelEn : LabelAr;

    /// <summary>
    /// نسخة مستقلة من التعريف، بقائمة خيارات منسوخة لا مشتركة مع الأصل.
    /// </summary>
    public CustomFieldDefinition Clone()
    {
        // MemberwiseClone copies every field. Without replacing Options, the copy would share the
        // same list and option objects with the original.
        var copy = (CustomFieldDefinition)MemberwiseClone();
        copy.Options = (from o in Options
                        select new CustomFieldOption
                        {
                            // Option Ids are kept, so each copied option still matches its
                            // original by Id.
                            Id = o.Id,
                            TextAr = o.TextAr,
                            TextEn = o.TextEn,
                            IsActive = o.IsActive,
                        }).ToList();
        return copy;
    }
}

/// <summary>
/// وعاء تعريفات الحقول المخصصة.
/// </summary>
public sealed class CustomFieldsDocument
{
    public List<CustomFieldDefinition> Fields { get; set; } = new();
}

/// <summary>
/// ترميز قيم الحقول المخصصة بصيغة <b>ثابتة دائماً</b>، فالقيم المخزنة تبقى تُقرأ.
/// </summary>
/// <remarks>
/// الأرقام والتواريخ بصيغة ثابتة («.»·«yyyy-MM-dd») لا تتبع لغة الجهاز، وإلا
/// اختلفت القيم المخزنة من جهازٍ إلى آخر.
/// </remarks>
public static class CustomFieldValueCodec
{
    public const string DateFormat = "yyyy-MM-dd";

    public static string? EncodeNumber(decimal? v)
        => v?.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// NumberStyles.Number accepts a leading sign, comma thousands separators and a '.' decimal
    /// point, so "1,234.5" decodes to 1234.5. Null, empty or other text gives null.
    /// </summary>
    public static decimal? DecodeNumber(string? raw)
        => decimal.TryParse(raw, System.Globalization.NumberStyles.Number,
                            System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : null;

    public static string? EncodeDate(DateTime? v)
        => v?.ToString(DateFormat, System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Only the exact yyyy-MM-dd shape parses. Text with a time part or single-digit month, or null
    /// input, gives null. A parsed date has no time zone kind.
    /// </summary>
    public static DateTime? DecodeDate(string? raw)
        => DateTime.TryParseExact(raw, DateFormat,
                                  System.Globalization.CultureInfo.InvariantCulture,
                                  System.Globalization.DateTimeStyles.None, out var d) ? d : null;

    public static string EncodeBool(bool v) => v ? "true" : "false";

    /// <summary>
    /// Anything other than exactly "true", including "True", empty or null, decodes as false.
    /// </summary>
    public static bool DecodeBool(string? raw) => raw == "true";
}
