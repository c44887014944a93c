/*
 * Sequences are addressed by string key, each with its own prefix. NextAsync consumes a number but
 * PreviewNextAsync does not, so a shown preview can differ from the number issued if another call
 * advances first.
 */
using BrinoMex.Core.Configuration;

namespace BrinoMex.Core.Common;

public interface INumberingService
{
    /// <summary>Current prefix per sequence key.</summary>
    IReadOnlyDictionary<string, string> Prefixes { get; }

    Task LoadAsync();

    /// <summary>Next number for a sequence key; advances the sequence atomically.</summary>
    Task<string> NextAsync(string sequenceKey);

    /// <summary>معاينة الرقم التالي مِن غَير تقدّم التسلسل — لمربع الورقة عند الإنشاء.</summary>
    Task<string> PreviewNextAsync(string sequenceKey);

    Task<OperationResult> SetPrefixAsync(string sequenceKey, string prefix);
}
