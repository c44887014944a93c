/*
 * Password hashes as "PBKDF2-SHA512$<iterations>$<salt>$<hash>" (Base64), from the framework's
 * PBKDF2 with a random salt per password. The string names its own algorithm and cost, so Verify
 * reads them back; an empty or malformed hash never verifies.
 */
using System.Security.Cryptography;
using System.Text;
using BrinoMex.Core.Security;

namespace BrinoMex.Infrastructure.Security;

/// <inheritdoc cref="IPasswordHasher"/>
public sealed class Pbkdf2PasswordHasher : IPasswordHasher
{
    private const string Scheme = "PBKDF2-SHA512";
    private const int Iterations = 210_000;
    private const int SaltSize = 16;
    private const int HashSize = 32;

    public string Hash(string password)
    {
        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        var hash = Derive(password, salt, Iterations, HashSize);
        return $"{Scheme}${Iterations}${Convert.ToBase64String(salt)}${Convert.ToBase64String(hash)}";
    }

    public bool Verify(string password, string hash)
    {
        var parts = (hash ?? "").Split('$');
        if (parts.Length != 4 || parts[0] != Scheme
            || !int.TryParse(parts[1], out var iterations) || iterations is < 1 or > 10_000_000)
            return false;
        try
        {
            var salt = Convert.FromBase64String(parts[2]);
            var expected = Convert.FromBase64String(parts[3]);
            return expected.Length > 0
                && CryptographicOperations.FixedTimeEquals(Derive(password ?? "", salt, iterations, expected.Length), expected);
        }
        catch (FormatException)
        {
            return false;
        }
    }

    private static byte[] Derive(string password, byte[] salt, int iterations, int size)
        => Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, iterations, HashAlgorithmName.SHA512, size);
}
