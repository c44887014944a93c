/*
 * Holds the interface language and serves its texts. Apply loads the language's string dictionary
 * (Resources/Strings.ar.xaml or Strings.en.xaml), publishes it among the application resources so
 * that markup and controls can refer to a text by key, sets the flow direction, font size and
 * language on every window (open ones now, later ones as they load) and raises LanguageChanged.
 * Arabic is the default; any language other than "en" is taken as Arabic.
 */
using System.Collections;
using System.Globalization;
using System.Windows;
using System.Windows.Markup;
using BrinoMex.Core.Abstractions;

namespace BrinoMex.App.Services;

/// <summary>The active interface language and its texts.</summary>
public sealed class LocalizationService : ITextProvider
{
    private const string TextsUri = "pack://application:,,,/BrinoMex.App;component/Resources/Strings.{0}.xaml";

    /// <summary>The dictionary merged into the application resources for the active language.</summary>
    private ResourceDictionary? _published;
    /// <summary>A plain copy of the active texts, replaced whole on each Apply, so Get reads it from any thread.</summary>
    private IReadOnlyDictionary<string, string> _texts = new Dictionary<string, string>();
    private double _fontSize = 14;
    private bool _hooked;

    /// <summary>The culture of the active language, for month and day names.</summary>
    public static CultureInfo Culture { get; private set; } = CultureInfo.GetCultureInfo("ar-KW");

    public bool IsArabic { get; private set; } = true;

    /// <summary>Raised after every Apply, with this service as the sender.</summary>
    public event EventHandler? LanguageChanged;

    public void Apply(string language, double fontSize)
    {
        IsArabic = language != "en";
        Culture = CultureInfo.GetCultureInfo(IsArabic ? "ar-KW" : "en-GB");
        _fontSize = fontSize;

        var dictionary = new ResourceDictionary
        {
            Source = new Uri(string.Format(TextsUri, IsArabic ? "ar" : "en"), UriKind.Absolute),
        };
        var texts = new Dictionary<string, string>();
        foreach (DictionaryEntry entry in dictionary)
        {
            if (entry.Key is string key && entry.Value is string value)
                texts[key] = value;
        }
        _texts = texts;

        var app = Application.Current;
        if (_published != null)
            app.Resources.MergedDictionaries.Remove(_published);
        app.Resources.MergedDictionaries.Add(dictionary);
        _published = dictionary;

        if (!_hooked)
        {
            // Dialogs and windows opened later take the same settings when they load.
            EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
                new RoutedEventHandler((sender, _) => ApplyTo((Window)sender)));
            _hooked = true;
        }
        foreach (Window window in app.Windows)
            ApplyTo(window);

        LanguageChanged?.Invoke(this, EventArgs.Empty);
    }

    private void ApplyTo(Window window)
    {
        window.FlowDirection = IsArabic ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        window.FontSize = _fontSize;
        window.Language = XmlLanguage.GetLanguage(Culture.IetfLanguageTag);
    }

    /// <summary>The text for <paramref name="key"/>, or the key itself when there is none.</summary>
    public string Get(string key) => _texts.TryGetValue(key, out var text) ? text : key;

    public string Format(string key, params object[] args) => string.Format(Get(key), args);
}
