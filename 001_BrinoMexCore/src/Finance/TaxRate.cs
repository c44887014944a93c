/*
 * Models the tax rates the office maintains and the settings section that holds them; TaxSettings
 * finds a rate by id or picks the default for new invoices.
 */
namespace BrinoMex.Core.Finance;

/// <summary>
/// One entry in the taxes list that the office maintains for itself.
/// The program does not decide which rates exist, it only offers what is here,
/// so rates can be added and removed without rebuilding the program.
/// </summary>
public sealed class TaxRate
{
    /// <summary>
    /// Each new instance gets its own id unless one is assigned.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string NameAr { get; set; } = "";
    public string NameEn { get; set; } = "";
    /// <summary>Percentage.</summary>
    public decimal Percent { get; set; }
    /// <summary>
    /// Rates are switched off with this flag, and DefaultRate skips inactive ones.
    /// </summary>
    public bool IsActive { get; set; } = true;
    /// <summary>Pre-selected on new invoices.</summary>
    public bool IsDefault { get; set; }

    /// <summary>
    /// The English name is used only when asked for and non-blank; otherwise the Arabic name is
    /// returned, which may itself be empty.
    /// </summary>
    public string DisplayName(bool arabic) =>
        !arabic && !string.IsNullOrWhiteSpace(NameEn) ? NameEn : NameAr;
}

/// <summary>
/// The taxes section of settings.
/// </summary>
public sealed class TaxSettings
{
    /// <summary>Off by default.</summary>
    public bool Enabled { get; set; }
    public List<TaxRate> Rates { get; set; } = [];

    /// <summary>
    /// Returns null for a null or unknown id; inactive rates are still found.
    /// </summary>
    public TaxRate? Find(Guid? id) => id is { } v ? Rates.FirstOrDefault(r => r.Id == v) : null;
    /// <summary>
    /// If several active rates are marked default, the first in list order wins; an inactive
    /// default is skipped.
    /// </summary>
    public TaxRate? DefaultRate => Rates.FirstOrDefault(r => r.IsActive && r.IsDefault);
}
