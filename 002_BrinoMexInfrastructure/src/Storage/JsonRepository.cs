/*
 * IRepository<T> over one JSON file per collection in the Data folder, named from the entity's
 * [Collection] attribute. The collection is loaded once and kept in memory; every read hands out
 * fresh copies and every write stores a copy, so callers can mask or edit what they hold without
 * touching the stored state. A write replaces the file before the in-memory list changes.
 */
using System.Linq.Expressions;
using System.Reflection;
using System.Text.Json;
using BrinoMex.Core.Abstractions;
using BrinoMex.Core.Common;

namespace BrinoMex.Infrastructure.Storage;

/// <inheritdoc cref="IRepository{T}"/>
public sealed class JsonRepository<T> : IRepository<T> where T : class, IEntity
{
    private readonly JsonFileStore _store;
    private readonly string _file;
    private readonly SemaphoreSlim _lock = new(1, 1);
    private List<T>? _items;

    public JsonRepository(JsonFileStore store, IAppPaths paths)
    {
        var name = typeof(T).GetCustomAttribute<CollectionAttribute>()?.Name
            ?? throw new InvalidOperationException($"{typeof(T).Name} has no [Collection] attribute.");
        _store = store;
        _file = Path.Combine(paths.DataDirectory, name.ToLowerInvariant() + ".json");
    }

    public Task<IReadOnlyList<T>> GetAllAsync(CancellationToken ct = default) => ReadAsync(_ => true, ct);

    public Task<IReadOnlyList<T>> FindAsync(Expression<Func<T, bool>> predicate, CancellationToken ct = default)
        => ReadAsync(predicate.Compile(), ct);

    public async Task<T?> GetByIdAsync(Guid id, CancellationToken ct = default)
        => (await ReadAsync(e => e.Id == id, ct)).FirstOrDefault();

    public async Task<int> CountAsync(Expression<Func<T, bool>>? predicate = null, CancellationToken ct = default)
    {
        var match = predicate?.Compile() ?? (_ => true);
        await _lock.WaitAsync(ct);
        try { return (await LoadAsync(ct)).Count(match); }
        finally { _lock.Release(); }
    }

    public Task AddAsync(T entity, CancellationToken ct = default)
        => WriteAsync(items => items.Add(Copy(entity)), ct);

    public Task UpdateAsync(T entity, CancellationToken ct = default)
        => WriteAsync(items =>
        {
            var index = items.FindIndex(e => e.Id == entity.Id);
            if (index < 0) throw new StorageException($"{typeof(T).Name} {entity.Id} does not exist.");
            items[index] = Copy(entity);
        }, ct);

    public Task DeleteAsync(Guid id, CancellationToken ct = default)
        => WriteAsync(items => items.RemoveAll(e => e.Id == id), ct);

    private async Task<IReadOnlyList<T>> ReadAsync(Func<T, bool> match, CancellationToken ct)
    {
        await _lock.WaitAsync(ct);
        try { return (await LoadAsync(ct)).Where(match).Select(Copy).ToList(); }
        finally { _lock.Release(); }
    }

    /// <summary>Applies <paramref name="change"/> to a copy of the list, stores it, then keeps it.</summary>
    private async Task WriteAsync(Action<List<T>> change, CancellationToken ct)
    {
        await _lock.WaitAsync(ct);
        try
        {
            var items = new List<T>(await LoadAsync(ct));
            change(items);
            await _store.WriteAsync(_file, items, ct);
            _items = items;
        }
        finally { _lock.Release(); }
    }

    private async Task<List<T>> LoadAsync(CancellationToken ct)
        => _items ??= await _store.ReadAsync<List<T>>(_file, ct) ?? [];

    private static T Copy(T entity)
        => JsonSerializer.Deserialize<T>(JsonSerializer.SerializeToUtf8Bytes(entity, JsonFileStore.Options), JsonFileStore.Options)!;
}
