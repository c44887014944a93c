/*
 * Defines one option of a custom drop-down list: a Guid generated on creation, Arabic and English
 * text, and an active flag.
 */
using BrinoMex.Core.Abstractions;
using BrinoMex.Core.Common;
using BrinoMex.Core.Modules;

namespace BrinoMex.Core.CustomFields;

/// <summary>خيار واحد ضمن قائمة منسدلة مخصصة.</summary>
public class CustomFieldOption
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string TextAr { get; set; } = "";
    public string TextEn { get; set; } = "";
    public bool IsActive { get; set; } = true;

    /// <summary>
    /// النص المعروض بحسب اللغة: بالإنجليزية يُعرَض النص الإنجليزي إن أُدخِل،
    /// وإلا فالنص العربي.
    /// </summary>
    public string DisplayText(bool arabic)
        => !arabic && !string.IsNullOrWhiteSpace(TextEn) ? TextEn : TextAr;
}
