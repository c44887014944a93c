/*
 * Local secrets (the automatic backup password) encrypted with AES-GCM under a random 256-bit key
 * kept in a file outside the data root, so a backup or a copied data folder carries only text that
 * another machine or user cannot read. The key is made on the first Protect; Unprotect gives null
 * when there is no key or the text does not decrypt with it.
 */
using System.Security.Cryptography;
using System.Text;
using BrinoMex.Core.Backup;

namespace BrinoMex.Infrastructure.Security;

/// <inheritdoc cref="ISecretProtector"/>
public sealed class AesSecretProtector : ISecretProtector
{
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private readonly string _keyFile;
    private readonly object _lock = new();

    /// <param name="keyFile">Where the key is kept; by default <c>secret.key</c> in a folder
    /// beside the default data root, in the user's local application data.</param>
    public AesSecretProtector(string? keyFile = null)
        => _keyFile = keyFile ?? DefaultKeyFile(new AppPaths().Root);

    /// <summary>The key file for a data root: beside the root, never inside it.</summary>
    public static string DefaultKeyFile(string root)
        => Path.Combine(Path.TrimEndingDirectorySeparator(root) + ".keys", "secret.key");

    public string Protect(string plain)
    {
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var data = Encoding.UTF8.GetBytes(plain);
        var output = new byte[NonceSize + TagSize + data.Length];
        using var aes = new AesGcm(Key(create: true)!, TagSize);
        aes.Encrypt(nonce, data, output.AsSpan(NonceSize + TagSize), output.AsSpan(NonceSize, TagSize));
        nonce.CopyTo(output, 0);
        return Convert.ToBase64String(output);
    }

    public string? Unprotect(string? protectedValue)
    {
        try
        {
            var key = Key(create: false);
            if (key is null || string.IsNullOrEmpty(protectedValue)) return null;
            var input = Convert.FromBase64String(protectedValue);
            if (input.Length < NonceSize + TagSize) return null;
            var plain = new byte[input.Length - NonceSize - TagSize];
            using var aes = new AesGcm(key, TagSize);
            aes.Decrypt(input.AsSpan(0, NonceSize), input.AsSpan(NonceSize + TagSize),
                input.AsSpan(NonceSize, TagSize), plain);
            return Encoding.UTF8.GetString(plain);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private byte[]? Key(bool create)
    {
        lock (_lock)
        {
            if (File.Exists(_keyFile))
                return File.ReadAllBytes(_keyFile);
            if (!create) return null;
            Directory.CreateDirectory(Path.GetDirectoryName(_keyFile)!);
            var key = RandomNumberGenerator.GetBytes(32);
            File.WriteAllBytes(_keyFile, key);
            return key;
        }
    }
}
