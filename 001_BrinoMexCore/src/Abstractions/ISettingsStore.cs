/*
 * The new() constraint lets GetAsync produce a default instance of the document type; ExistsAsync
 * checks presence by key.
 */
namespace BrinoMex.Core.Abstractions;

/// <summary>Reads and writes whole settings documents, stored as external JSON files.</summary>
public interface ISettingsStore
{
    Task<T> GetAsync<T>(string key, CancellationToken ct = default) where T : class, new();
    Task<bool> ExistsAsync(string key, CancellationToken ct = default);
    Task SaveAsync<T>(string key, T value, CancellationToken ct = default) where T : class;
}
