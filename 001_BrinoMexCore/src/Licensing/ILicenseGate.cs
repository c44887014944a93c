/*
 * Exposes a single write-permission flag for callers to check.
 */
namespace BrinoMex.Core.Licensing;

public interface ILicenseGate
{
    bool CanWrite { get; }
}
