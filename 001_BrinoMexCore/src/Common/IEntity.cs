/*
 * Identity contract that IRepository<T> requires of every stored type.
 */
namespace BrinoMex.Core.Common;

/// <summary>
/// Every business entity has a stable GUID id that never changes and never gets reused.
/// </summary>
public interface IEntity
{
    Guid Id { get; set; }
}
