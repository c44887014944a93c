/*
 * Contract for configurable lookup lists addressed by keys from LookupKeys. Items can be active or
 * inactive and are ordered within sibling groups, optionally under a parent item. Selection lists
 * keep an inactive current value visible so edits do not lose it. Writes return OperationResult,
 * and ListChanged reports changes with a string argument.
 */
using BrinoMex.Core.Common;

namespace BrinoMex.Core.Configuration;

public interface ILookupService
{
    IReadOnlyList<LookupListDefinition> Definitions { get; }

    /// <summary>
    /// includeInactive defaults to false, so plain calls leave inactive items out.
    /// </summary>
    Task<IReadOnlyList<LookupItem>> GetItemsAsync(string listKey, bool includeInactive = false);

    /// <summary>
    /// Items offered for selection: active ones, plus the currently
    /// referenced item even when it is inactive (it stays visible as inactive).
    /// </summary>
    Task<IReadOnlyList<LookupItem>> GetSelectableItemsAsync(string listKey, Guid? currentValue = null, Guid? parentId = null);

    Task<LookupItem?> GetItemAsync(string listKey, Guid id);

    Task<OperationResult<LookupItem>> AddAsync(string listKey, LookupItemInput input);
    Task<OperationResult> UpdateAsync(string listKey, Guid id, LookupItemInput input);
    Task<OperationResult> SetActiveAsync(string listKey, Guid id, bool active);

    /// <summary>Moves an item up (-1) or down (+1) within its sibling group (the current level).</summary>
    Task<OperationResult> MoveAsync(string listKey, Guid id, int delta);

    /// <summary>
    /// Usage report of an item across hierarchy (direct children), other
    /// lookup lists that reference it, and business entities with a registered
    /// usage provider. References never move on their own -- delete asks for
    /// an explicit replacement or approval when references exist.
    /// </summary>
    Task<LookupUsage> GetUsageAsync(string listKey, Guid id);

    Task EnsureInitializedAsync();

    /// <summary>Restores every lookup list to its factory defaults (other lists untouched).</summary>
    Task RestoreDefaultsAsync();

    event EventHandler<string>? ListChanged;
}
