/*
 * Settings documents, one JSON file per key in the Configuration folder; a key never saved reads
 * as a new default document. Each read deserializes afresh.
 */
using BrinoMex.Core.Abstractions;

namespace BrinoMex.Infrastructure.Storage;

/// <inheritdoc cref="ISettingsStore"/>
public sealed class JsonSettingsStore(JsonFileStore store, IAppPaths paths) : ISettingsStore
{
    public async Task<T> GetAsync<T>(string key, CancellationToken ct = default) where T : class, new()
        => await store.ReadAsync<T>(FileOf(key), ct) ?? new T();

    public Task<bool> ExistsAsync(string key, CancellationToken ct = default)
        => Task.FromResult(File.Exists(FileOf(key)));

    public Task SaveAsync<T>(string key, T value, CancellationToken ct = default) where T : class
        => store.WriteAsync(FileOf(key), value, ct);

    private string FileOf(string key) => Path.Combine(paths.ConfigurationDirectory, key + ".json");
}
