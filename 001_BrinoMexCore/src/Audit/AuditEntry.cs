/*
 * Audit record mapped to the AuditLog collection; Timestamp takes the local DateTime.Now at
 * construction, which is why AuditService never sets it.
 */
using BrinoMex.Core.Common;

namespace BrinoMex.Core.Audit;

/// <summary>سجل حدث في سجل التدقيق.</summary>
[Collection("AuditLog")]
public class AuditEntry : EntityBase
{
    /// <summary>معرّف المستخدم الذي سبّب الحدث.</summary>
    public Guid? UserId { get; set; }
    public string Username { get; set; } = "";
    public DateTime Timestamp { get; set; } = DateTime.Now;
    public string Action { get; set; } = "";
    public string Area { get; set; } = "";
    /// <summary>معرّف السجل المتأثر.</summary>
    public string? EntityId { get; set; }
    public string Details { get; set; } = "";
}
