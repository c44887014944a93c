/*
 * Storage contract in which a whole lookup list is loaded or saved at once, under a key such as
 * those in LookupKeys.
 */
using BrinoMex.Core.Configuration;

namespace BrinoMex.Core.Abstractions;

/// <summary>
/// Persists lookup lists, one per list key.
/// </summary>
public interface ILookupStore
{
    Task<List<LookupItem>?> LoadAsync(string listKey, CancellationToken ct = default);
    Task SaveAsync(string listKey, IReadOnlyList<LookupItem> items, CancellationToken ct = default);
}
