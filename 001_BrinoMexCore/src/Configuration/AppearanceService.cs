/*
 * Holds the current language and font size and stores them under one settings key, forcing
 * unsupported values back to Arabic and size 14. SaveAsync cleans the values, persists them,
 * updates Current, writes an audit entry and then raises Changed.
 */
using BrinoMex.Core.Abstractions;
using BrinoMex.Core.Audit;

namespace BrinoMex.Core.Configuration;

/// <summary>المظهر الحالي: اللغة وحجم الخط.</summary>
public sealed class AppearanceSettings
{
    public static readonly double[] AllowedFontSizes = { 13, 14, 15, 16 };

    public string Language { get; set; } = "ar";
    public double FontSize { get; set; } = 14;
}

public sealed class AppearanceService : IAppearanceService
{
    private readonly ISettingsStore _store;
    private readonly IAuditService _audit;

    public const string StoreKey = "Appearance";

    public AppearanceService(ISettingsStore store, IAuditService audit)
    {
        _store = store;
        _audit = audit;
        Current = new AppearanceSettings();
    }

    public AppearanceSettings Current { get; private set; }

    public event EventHandler? Changed;

    public async Task LoadAsync()
    {
        // Current is replaced by the stored object, which is then cleaned in place.
        Current = await _store.GetAsync<AppearanceSettings>(StoreKey);
        Sanitize(Current);
    }

    public async Task SaveAsync(AppearanceSettings settings)
    {
        Sanitize(settings);
        await _store.SaveAsync(StoreKey, settings);
        Current = settings;
        await _audit.LogAsync("Update", "Configuration", $"Appearance: {settings.Language}, {settings.FontSize}", null, null);
        // Raised last, so handlers already see the new Current.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>يعيد اللغة إلى العربية إن لم تكن مدعومة ويقصر الخط ضمن الخيارات المعتمدة.</summary>
    private static void Sanitize(AppearanceSettings s)
    {
        // For example, "fr" becomes "ar"; the font check uses exact double equality, so 14.5
        // becomes 14.
        if (s.Language is not ("ar" or "en"))
            s.Language = "ar";
        if (!AppearanceSettings.AllowedFontSizes.Contains(s.FontSize))
            s.FontSize = 14;
    }
}
