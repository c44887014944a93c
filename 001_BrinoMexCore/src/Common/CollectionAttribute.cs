/*
 * Attribute naming the storage collection that an entity class is kept in.
 */
namespace BrinoMex.Core.Common;

/// <summary>
/// Declares the storage collection name of an entity type.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class CollectionAttribute(string name) : Attribute
{
    public string Name { get; } = name;
}
