/*
 * Declares the contracts the core relies on for keyed settings persistence, localized text,
 * data-folder locations, the component catalog and client-side identifier generation. DataPaths
 * derives every folder from a single root once, at construction. Settings are read and saved by
 * string key as whole objects, with a separate raw string channel for values kept outside the
 * normal store.
 */
using BrinoMex.Core.Common;

namespace BrinoMex.Core.Abstractions
{
    /// <summary>
    /// Persists small, flat settings objects. Implementations must never store secrets
    /// (HMAC keys) or cross-device state (license activation) in user-exportable storage.
    /// </summary>
    public interface ISettingsStore
    {
        /// <summary>
        /// The new() constraint lets an implementation construct a default instance of T;
        /// ModuleService uses the returned object directly and dereferences its lists, so it
        /// expects an object rather than null.
        /// </summary>
        Task<T> GetAsync<T>(string key, CancellationToken ct = default) where T : new();
        Task SaveAsync<T>(string key, T value, CancellationToken ct = default) where T : new();

        /// <summary>Reads a value that lives outside the normal store (protected storage).</summary>
        Task<string?> GetRawAsync(string key, CancellationToken ct = default);
        /// <summary>
        /// Pairs with GetRawAsync, which is the only way back to a value written here; the ordinary
        /// GetAsync/SaveAsync path does not read or write it.
        /// </summary>
        Task SetRawAsync(string key, string? value, CancellationToken ct = default);
    }

    /// <summary>Supplies the user-facing language text (Arabic-first, per product spec).</summary>
    public interface ITextProvider
    {
        string Get(string key);
        string Format(string key, params object?[] args);
        string Language { get; }

        /// <summary>True when the active language is right-to-left (Arabic).</summary>
        bool IsRightToLeft { get; }
    }

    public interface IDataFolderService
    {
        string RootPath { get; }
        string SettingsPath { get; }
        string CollectionsPath { get; }
        string AttachmentsPath { get; }
        string AttachmentsStagingPath { get; }
        string BackupsPath { get; }
        string ImportsPath { get; }
        string LogsPath { get; }
        string ExportsPath { get; }
        string ReportsPath { get; }
    }

    /// <summary>
    /// Every path is computed once from the primary-constructor root and never changes afterwards;
    /// settings, collections and attachments sit under root/data, while backups, imports, logs and
    /// exports sit directly under the root.
    /// </summary>
    public sealed class DataPaths(string root)
    {
        public string Root { get; } = root;
        public string SettingsPath { get; } = Path.Combine(root, "data", "settings");
        public string CollectionsPath { get; } = Path.Combine(root, "data", "collections");
        public string AttachmentsPath { get; } = Path.Combine(root, "data", "attachments");
        /// <summary>
        /// The staging folder is nested inside the attachments folder, so a recursive walk of
        /// AttachmentsPath also visits _inbox.
        /// </summary>
        public string AttachmentsStagingPath { get; } = Path.Combine(root, "data", "attachments", "_inbox");
        public string BackupsPath { get; } = Path.Combine(root, "backups");
        public string ImportsPath { get; } = Path.Combine(root, "imports");
        public string LogsPath { get; } = Path.Combine(root, "logs");
        /// <summary>
        /// Exports are split into two sibling folders under root/exports: archive for ExportsPath
        /// and reports for ReportsPath.
        /// </summary>
        public string ExportsPath { get; } = Path.Combine(root, "exports", "archive");
        public string ReportsPath { get; } = Path.Combine(root, "exports", "reports");
    }

    public interface IComponentCatalog
    {
        IReadOnlyList<ComponentDefinition> All { get; }
        ComponentDefinition? Find(string key);
        /// <summary>
        /// Both lookups return null when nothing matches, so callers must handle a missing
        /// definition.
        /// </summary>
        ComponentDefinition? FindBySectionKey(string sectionKey);
    }

    /// <summary>
    /// Supplies client-generated unique identifiers where the caller has not pre-assigned one,
    /// without a network round-trip on desktop (the database engines never generate these keys).
    /// </summary>
    public interface IUniqueIdGenerator
    {
        string Next();
    }
}
