/*
 * Card arrangement contract: statuses describe every card, SetEnabledAsync and MoveAsync edit the
 * arrangement by card key, RestoreDefaultsAsync resets it, and Changed lets the dashboard reload.
 */
using BrinoMex.Core.Common;

namespace BrinoMex.Core.Dashboard;

public interface IDashboardService
{
    Task<IReadOnlyList<DashboardCardStatus>> GetStatusesAsync();

    /// <summary>
    /// Arranged, visible cards: arrangement applied, installed modules and hidden modules
    /// applied, and permissions narrowed for non-administrators. Each provider computes its
    /// own value, so the UI does not need to know each card's data source.
    /// </summary>
    Task<IReadOnlyList<IDashboardCardProvider>> GetVisibleCardsAsync(Security.IAuthorizationService authorization);

    Task<OperationResult> SetEnabledAsync(string key, bool enabled);
    Task<OperationResult> MoveAsync(string key, int delta);
    Task RestoreDefaultsAsync();

    event EventHandler Changed;
}
