/*
 * Tells the lookup deletion check how many document templates still point at a given Document
 * Types row.
 */
using BrinoMex.Core.Abstractions;
using BrinoMex.Core.Configuration;

namespace BrinoMex.Core.Templates;

/// <summary>Reports <see cref="DocumentTemplate"/>s that still reference a Document Type row — so the deletion guard can
/// keep the type in use.</summary>
public sealed class TemplateLookupUsage : ILookupUsageProvider
{
    private readonly IRepository<DocumentTemplate> _templates;

    public TemplateLookupUsage(IRepository<DocumentTemplate> templates) => _templates = templates;

    /// <summary>
    /// Any other list key returns 0 without a query, so this provider never reports usage for items
    /// in other lists.
    /// </summary>
    public Task<int> CountUsagesAsync(string listKey, Guid itemId) =>
        listKey == "DocumentTypes"
            ? _templates.CountAsync(t => t.TypeId == itemId)
            : Task.FromResult(0);
}
