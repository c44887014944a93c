/*
 * Lookup lists, one JSON file per list key in Configuration/Lookups. A list never saved loads as
 * null, which tells LookupService to seed its defaults; a saved empty list loads as empty.
 */
using BrinoMex.Core.Abstractions;
using BrinoMex.Core.Configuration;

namespace BrinoMex.Infrastructure.Storage;

/// <inheritdoc cref="ILookupStore"/>
public sealed class JsonLookupStore(JsonFileStore store, IAppPaths paths) : ILookupStore
{
    public Task<List<LookupItem>?> LoadAsync(string listKey, CancellationToken ct = default)
        => store.ReadAsync<List<LookupItem>>(FileOf(listKey), ct);

    public Task SaveAsync(string listKey, IReadOnlyList<LookupItem> items, CancellationToken ct = default)
        => store.WriteAsync(FileOf(listKey), items, ct);

    private string FileOf(string listKey) => Path.Combine(paths.ConfigurationDirectory, "Lookups", listKey + ".json");
}
