/*
 * Attribute that gives a property a text key for its audit label, plus optional sensitive,
 * lookup-list and reference settings.
 */
namespace BrinoMex.Core.Common;

/// <summary>
/// Marks a property for automatic audit-trail change tracking.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class AuditFieldAttribute(string labelKey) : Attribute
{
    public string LabelKey { get; } = labelKey;
    public bool Sensitive { get; init; }
    public string? LookupList { get; init; }
    public string? Reference { get; init; }
}
