/*
 * Edits the interface language and font size, persists them through IAppearanceService and then
 * applies them live through LocalizationService.
 */
using BrinoMex.App.Services;
using BrinoMex.Core.Configuration;
using BrinoMex.Core.Modules;
using BrinoMex.Core.Office;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Diagnostics.CodeAnalysis;

namespace BrinoMex.App.ViewModels.Settings;

/// <summary>Appearance / language page.</summary>
public sealed partial class AppearanceViewModel : ViewModelBase, IPageViewModel
{
    private readonly IAppearanceService _appearance;
    private readonly LocalizationService _localization;

    public AppearanceViewModel(UiContext ui, IAppearanceService appearance,
        LocalizationService localization) : base(ui)
    {
        _appearance = appearance;
        _localization = localization;
    }

    public string Title => T("Settings_Appearance");
    /// <summary>
    /// Font choices come only from AppearanceSettings.AllowedFontSizes.
    /// </summary>
    public double[] FontSizes => AppearanceSettings.AllowedFontSizes;

    [ObservableProperty] private bool _isArabic;
    [ObservableProperty] private bool _isEnglish;
    [ObservableProperty] private double _fontSize;

    public Task LoadAsync()
    {
        // Only an exact "ar" selects Arabic; any other stored code shows English, and the two
        // flags always start as opposites.
        IsArabic = _appearance.Current.Language == "ar";
        IsEnglish = !IsArabic;
        FontSize = _appearance.Current.FontSize;
        return Task.CompletedTask;
    }

    [RelayCommand]
    private Task SaveAsync() => RunAsync(async () =>
    {
        // If neither flag is set, the language falls back to "ar".
        var settings = new AppearanceSettings
        {
            Language = IsEnglish ? "en" : "ar",
            FontSize = FontSize,
        };
        await _appearance.SaveAsync(settings);
        // This runs only after the save completes, so a failing save throws before the display
        // changes.
        _localization.Apply(settings.Language, settings.FontSize);
        SuccessMessage = T("Common_Saved");
    });
}
