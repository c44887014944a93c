/*
 * Each provider reports a reference count for one list key and item id, and GetUsageAsync gathers
 * these counts.
 */
namespace BrinoMex.Core.Configuration;

/// <summary>
/// A business entity (or other service) that references lookup items. The
/// lookup service does not know which entities store lookup ids, so entities
/// register a provider that counts current references.
/// </summary>
public interface ILookupUsageProvider
{
    Task<int> CountUsagesAsync(string listKey, Guid itemId);
}
