/*
 * Two inverse string transforms: the value from Protect is what gets stored, and Unprotect returns
 * the original text.
 */
namespace BrinoMex.Core.Backup;

/// <summary>
/// Protects local-only secrets (the auto-backup password) the same way as the
/// PIN: Windows DPAPI in the computer, a locked app-private store in the
/// tablet. Protected text is not portable and is decrypted in place.
/// </summary>
public interface ISecretProtector
{
    string Protect(string plain);
    string? Unprotect(string? protectedValue);
}
