/*
 * Contract for switching modules on and off: after InitializeAsync, callers read module state,
 * build navigation filtered through an IAuthorizationService, and change enablement, sidebar
 * visibility or order, with Changed announcing updates.
 */
using BrinoMex.Core.Common;
using BrinoMex.Core.Security;

namespace BrinoMex.Core.Modules;

public interface IModuleService
{
    Task InitializeAsync();
    IReadOnlyList<ModuleStatus> GetStatuses();
    bool IsEnabled(string moduleKey);
    bool IsAvailable(string moduleKey);
    IReadOnlyList<ModuleDefinition> GetNavigation(IAuthorizationService authorization);
    Task<OperationResult> SetEnabledAsync(string moduleKey, bool enabled);
    Task<OperationResult> SetSidebarVisibleAsync(string moduleKey, bool visible);
    Task<OperationResult> MoveAsync(string moduleKey, int delta);
    Task RestoreDefaultsAsync();
    event EventHandler? Changed;
}
