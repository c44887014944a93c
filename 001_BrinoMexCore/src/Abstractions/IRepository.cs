/*
 * Generic async persistence contract for any class implementing IEntity, with records addressed by
 * their Guid Id. Find and Count take expression trees rather than delegates, so an implementation
 * can inspect or translate the filter; Count's filter defaults to null.
 */
using System.Linq.Expressions;
using BrinoMex.Core.Common;

namespace BrinoMex.Core.Abstractions;

/// <summary>Generic repository.</summary>
public interface IRepository<T> where T : class, IEntity
{
    Task<IReadOnlyList<T>> GetAllAsync(CancellationToken ct = default);
    Task<IReadOnlyList<T>> FindAsync(Expression<Func<T, bool>> predicate, CancellationToken ct = default);
    Task<T?> GetByIdAsync(Guid id, CancellationToken ct = default);
    Task<int> CountAsync(Expression<Func<T, bool>>? predicate = null, CancellationToken ct = default);
    Task AddAsync(T entity, CancellationToken ct = default);
    Task UpdateAsync(T entity, CancellationToken ct = default);
    Task DeleteAsync(Guid id, CancellationToken ct = default);
}
