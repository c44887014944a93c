/*
 * Holds the office's bilingual name, contact and registration details plus the stored logo file
 * name, as a plain settings object that the profile service saves, loads and clones.
 */
namespace BrinoMex.Core.Office;

/// <summary>الملف التعريفي للمكتب.</summary>
public sealed class OfficeProfile
{
    public string NameAr { get; set; } = "";
    public string NameEn { get; set; } = "";
    /// <summary>شعار المكتب — يُخزن داخل مجلد بيانات التطبيق لا داخل المسار الأصلي.</summary>
    public string? LogoFileName { get; set; }
    public string Address { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Mobile { get; set; } = "";
    public string Email { get; set; } = "";
    public string Website { get; set; } = "";
    public string CommercialRegistration { get; set; } = "";
    public string LicenseNumber { get; set; } = "";
    public string TaxNumber { get; set; } = "";
    public string AdditionalInfo { get; set; } = "";

    /// <summary>
    /// Falls back to the other language when the requested name is blank, e.g. arabic with NameAr
    /// empty returns NameEn.
    /// </summary>
    public string DisplayName(bool arabic) =>
        arabic ? (string.IsNullOrWhiteSpace(NameAr) ? NameEn : NameAr)
               : (string.IsNullOrWhiteSpace(NameEn) ? NameAr : NameEn);

    /// <summary>
    /// Shallow copy; since every property is a string, edits to the clone never change the
    /// original.
    /// </summary>
    public OfficeProfile Clone() => (OfficeProfile)MemberwiseClone();
}
