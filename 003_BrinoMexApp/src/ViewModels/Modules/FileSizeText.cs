/*
 * Formats byte counts with at most one decimal, so 1536 gives 1.5 KB.
 */
namespace BrinoMex.App.ViewModels.Modules;

/// <summary>عرض حجم ملف بشكل واضح.</summary>
public static class FileSizeText
{
    public static string Format(long bytes) => bytes switch
    {
        >= 1024 * 1024 => $"{bytes / 1024.0 / 1024:0.#} MB",
        >= 1024 => $"{bytes / 1024.0:0.#} KB",
        _ => $"{bytes} B"
    };
}
