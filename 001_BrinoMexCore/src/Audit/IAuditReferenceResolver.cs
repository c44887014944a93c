/*
 * AuditChangeDescriber picks the resolver whose Name equals an audited field's Reference.
 */
namespace BrinoMex.Core.Audit;

/// <summary>يحوّل معرّفاً مرجعيّاً اسماً يُقرأ في عرض السجل.</summary>
public interface IAuditReferenceResolver
{
    string Name { get; }
    Task<string?> ResolveAsync(Guid id);
}
