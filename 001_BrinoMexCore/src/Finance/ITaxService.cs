/*
 * Tax settings contract: a global switch plus rates that are created, edited and toggled rather
 * than deleted.
 */
using BrinoMex.Core.Common;

namespace BrinoMex.Core.Finance;

public interface ITaxService
{
    Task<TaxSettings> GetAsync();
    Task<OperationResult> SetEnabledAsync(bool enabled);
    /// <summary>Creates a rate when the id is empty, otherwise edits it.</summary>
    Task<OperationResult<TaxRate>> SaveRateAsync(TaxRate rate);
    Task<OperationResult> SetRateActiveAsync(Guid id, bool active);

}
