/*
 * Exposes the loaded office profile and logo path. LoadAsync fills them, saves and logo changes
 * report an OperationResult, and Changed announces updates.
 */
using BrinoMex.Core.Common;

namespace BrinoMex.Core.Office;

public interface IOfficeProfileService
{
    OfficeProfile Current { get; }
    string? LogoPath { get; }
    Task LoadAsync();
    Task<OperationResult> SaveAsync(OfficeProfile profile);
    Task<OperationResult> SetLogoAsync(string sourceFile);
    Task<OperationResult> RemoveLogoAsync();
    event EventHandler? Changed;
}
