/*
 * Decides whether sensitive values are shown whole or masked. SensitiveDataPolicy asks
 * authorization for sensitive.view, and SensitiveMask does the masking, including the shorter
 * prefix form used in audit entries.
 */
namespace BrinoMex.Core.Security;

/// <summary>Answers "may this user see sensitive identifiers in full?"</summary>
public interface ISensitiveDataPolicy
{
    bool CanView { get; }

    /// <summary>The value itself, or a masked one if the user may not see it in full.</summary>
    string? Present(string? value);
}

public sealed class SensitiveDataPolicy : ISensitiveDataPolicy
{
    private readonly IAuthorizationService _authorization;

    public SensitiveDataPolicy(IAuthorizationService authorization) => _authorization = authorization;

    public bool CanView => _authorization.Has(Permissions.SensitiveView);

    /// <summary>
    /// CanView is evaluated on every call, so the result tracks the current session.
    /// </summary>
    public string? Present(string? value) => CanView ? value : SensitiveMask.Mask(value);
}

/// <summary>Masks identifiers, emails and phone numbers for users without the right to see them.</summary>
public static class SensitiveMask
{
    public static string? Mask(string? value)
    {
        if (string.IsNullOrEmpty(value)) return value;

        var trimmed = value.Trim();
        // "1234567890" becomes "******7890". Values of four characters or fewer are fully starred,
        // so "abc" gives "***".
        return trimmed.Length <= 4
            ? new string('*', trimmed.Length)
            : new string('*', trimmed.Length - 4) + trimmed[^4..];
    }

    /// <summary>Used where a value has to be referenced (audit) without storing it in full.</summary>
    public static string MaskPrefix(string value)
    {
        var trimmed = value.Trim();
        // Keeps the first two characters: "office1" gives "of***", while "ab" gives "***".
        return trimmed.Length <= 2 ? "***" : trimmed[..2] + "***";
    }

    /// <summary>
    /// Any asterisk counts, so an unmasked value that contains '*' also reads as masked.
    /// </summary>
    public static bool IsMasked(string? value) => value?.Contains('*') is true;
}
