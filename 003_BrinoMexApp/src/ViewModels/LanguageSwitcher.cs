/*
 * Switches the interface language, saving the choice through the appearance service and then
 * applying it to localization.
 */
using BrinoMex.App.Services;
using BrinoMex.Core.Configuration;

namespace BrinoMex.App.ViewModels;

/// <summary>يبدّل لغة الواجهة بين العربية والإنكليزية ويحفظ الاختيار.</summary>
public sealed class LanguageSwitcher
{
    private readonly IAppearanceService _appearance;
    private readonly LocalizationService _localization;

    public LanguageSwitcher(IAppearanceService appearance, LocalizationService localization)
    {
        _appearance = appearance;
        _localization = localization;
    }

    /// <summary>
    /// The label names the language the user would switch to.
    /// </summary>
    public string OtherLanguageLabel => _localization.IsArabic ? "English" : "العربية";

    public async Task ToggleAsync()
    {
        var current = _appearance.Current;
        // Any language other than "ar" switches to "ar"; the font size is carried over unchanged.
        var next = new AppearanceSettings { Language = current.Language == "ar" ? "en" : "ar", FontSize = current.FontSize };
        await _appearance.SaveAsync(next);
        // The new setting is applied only after it has been saved.
        _localization.Apply(next.Language, next.FontSize);
    }
}
