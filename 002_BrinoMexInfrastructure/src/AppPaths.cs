/*
 * The data folder layout: a root under the user's local application data (or one given, as tests
 * do), with Data, Configuration and Files directly under it, Branding inside Configuration, and
 * Logs and Backups beside them.
 */
using BrinoMex.Core.Abstractions;
using BrinoMex.Core.Branding;

namespace BrinoMex.Infrastructure;

/// <inheritdoc cref="IAppPaths"/>
public sealed class AppPaths : IAppPaths
{
    /// <param name="root">The data root; by default a folder named
    /// <see cref="ProductInfo.DataFolderName"/> under the user's local application data.</param>
    public AppPaths(string? root = null)
    {
        Root = root ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), ProductInfo.DataFolderName);
        DataDirectory = Path.Combine(Root, "Data");
        ConfigurationDirectory = Path.Combine(Root, "Configuration");
        FilesDirectory = Path.Combine(Root, "Files");
        BrandingDirectory = Path.Combine(ConfigurationDirectory, "Branding");
        BackupsDirectory = Path.Combine(Root, "Backups");
        LogsDirectory = Path.Combine(Root, "Logs");
    }

    public string Root { get; }
    public string DataDirectory { get; }
    public string ConfigurationDirectory { get; }
    public string FilesDirectory { get; }
    public string BrandingDirectory { get; }
    public string BackupsDirectory { get; }
    public string LogsDirectory { get; }

    public void EnsureCreated()
    {
        foreach (var dir in new[] { DataDirectory, ConfigurationDirectory, FilesDirectory,
                     BrandingDirectory, BackupsDirectory, LogsDirectory })
            Directory.CreateDirectory(dir);
    }
}
