/*
 * Checks a candidate password and returns a localized message. It is used when passwords are
 * created, changed and reset.
 */
using BrinoMex.Core.Abstractions;

namespace BrinoMex.Core.Security;

/// <summary>The minimum rules a password must meet: a length and both letters and digits.</summary>
public static class PasswordPolicy
{
    public const int MinLength = 8;

    /// <summary>Returns a localized error message, or <c>null</c> when the password is acceptable.</summary>
    public static string? Validate(string? password, ITextProvider text)
    {
        if (string.IsNullOrEmpty(password) || password.Length < MinLength)
            return text.Format("Err_PasswordLength", MinLength);

        // char.IsLetter accepts any script, so Arabic letters count. "abcdefgh" fails here, while
        // "abc123" has already failed the length check (6 < 8).
        if (!password.Any(char.IsLetter) || !password.Any(char.IsDigit))
            return text.Get("Err_PasswordComplexity");

        return null;
    }
}
