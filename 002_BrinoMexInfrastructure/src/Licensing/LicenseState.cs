/*
 * The licence records the App reads: the state in force (status, write permission, days left and
 * any problem with the stored licence), the licence itself, the audit dates the trial and the
 * clock-back check rest on, and the outcome of an activation.
 */
namespace BrinoMex.Infrastructure.Licensing;

/// <summary>The licence state in force: what the screens show and whether writes are allowed.</summary>
public sealed record LicenseState(LicenseStatus Status, bool CanWrite, int DaysLeft,
    KeyProblem KeyProblem = KeyProblem.None, License? License = null);

/// <summary>A licence read from a signed licence text.</summary>
public sealed record License(string Id, string Holder, DateOnly EndsOn)
{
    /// <summary>A lifetime licence has no end date; it ends on <see cref="DateOnly.MaxValue"/>.</summary>
    public bool IsLifetime => EndsOn == DateOnly.MaxValue;
}

/// <summary>The dates of the earliest and latest audit entries, or null when there are none.</summary>
public sealed record DataEvidence(DateOnly? First, DateOnly? Last);

/// <summary>The outcome of <see cref="LicenseService.Activate"/>.</summary>
public sealed record ActivateResult(bool Success, ActivateError Error,
    string? KeyMachineCode = null, LicenseState? State = null);
