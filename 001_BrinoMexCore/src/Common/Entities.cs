/*
 * Base types for stored records. Every entity gets an id and a creation time when it is
 * constructed. Business records add the archive fields that ArchiveRules sets and clears, and a
 * string map for custom fields.
 */
namespace BrinoMex.Core.Common;

/// <summary>
/// Base class for every persisted entity.
/// </summary>
public abstract class EntityBase : IEntity
{
    /// <summary>
    /// Assigned at construction, so a new object already has a unique id before it is saved.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public DateTime? UpdatedAt { get; set; }
    public Guid? CreatedBy { get; set; }
    public Guid? UpdatedBy { get; set; }
}

/// <summary>
/// Business record: supports archiving and custom fields.
/// </summary>
public abstract class BusinessRecord : EntityBase, IArchivable, IHasCustomFields
{
    public bool IsArchived { get; set; }
    public DateTime? ArchivedAt { get; set; }
    public Guid? ArchivedBy { get; set; }
    public string? ArchiveReason { get; set; }

    public Dictionary<string, string> CustomFields { get; set; } = new();
}
