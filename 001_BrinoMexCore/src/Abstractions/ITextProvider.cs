/*
 * Format takes a text key plus arguments; IsArabic lets callers choose Arabic or English display
 * names.
 */
namespace BrinoMex.Core.Abstractions;

/// <summary>Provides UI texts. UI code never hardcodes strings -- everything goes through here.</summary>
public interface ITextProvider
{
    string Get(string key);
    string Format(string key, params object[] args);
    bool IsArabic { get; }
}
