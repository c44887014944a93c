/*
 * Contract for the data-folder layout: one read-only path property per area (data, configuration,
 * files, branding, backups, logs) beside Root, plus EnsureCreated to build them.
 */
namespace BrinoMex.Core.Abstractions;

/// <summary>
/// External data layout inside the user-chosen data folder.
/// Application code never builds paths by hand; it asks here, so the whole
/// structure stays consistent and portable between versions.
/// </summary>
public interface IAppPaths
{
    string Root { get; }
    string DataDirectory { get; }
    string ConfigurationDirectory { get; }
    string FilesDirectory { get; }
    string BrandingDirectory { get; }
    string BackupsDirectory { get; }
    string LogsDirectory { get; }

    /// <summary>Creates every directory of the structure when missing.</summary>
    void EnsureCreated();
}
