/*
 * The encrypted backup file: a header (a magic mark, the PBKDF2 iteration count, a salt and an IV),
 * the zip encrypted with AES-256-CBC, and an HMAC-SHA256 over header and ciphertext. Both keys come
 * from the password through PBKDF2-SHA256. The HMAC is checked before anything is decrypted, so a
 * wrong password or a cut or altered file throws CryptographicException.
 */
using System.Security.Cryptography;
using System.Text;

namespace BrinoMex.Infrastructure.Backup;

/// <summary>Password encryption of backup archives.</summary>
public static class BackupCrypto
{
    private static readonly byte[] Magic = "BMXBAK01"u8.ToArray();
    private const int Iterations = 600_000;
    private const int SaltSize = 16;
    private const int IvSize = 16;
    private const int TagSize = 32;
    private const int HeaderSize = 8 + 4 + SaltSize + IvSize;

    /// <summary>True when the file starts with the encrypted-backup mark.</summary>
    public static bool HasHeader(string file)
    {
        using var stream = File.OpenRead(file);
        var head = new byte[Magic.Length];
        return stream.ReadAtLeast(head, head.Length, throwOnEndOfStream: false) == head.Length
            && head.AsSpan().SequenceEqual(Magic);
    }

    /// <summary>Encrypts <paramref name="sourceZip"/> into <paramref name="destination"/>.</summary>
    public static void Encrypt(string sourceZip, string destination, string password)
    {
        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        var iv = RandomNumberGenerator.GetBytes(IvSize);
        var (encKey, macKey) = DeriveKeys(password, salt, Iterations);

        var header = new byte[HeaderSize];
        Magic.CopyTo(header, 0);
        BitConverter.TryWriteBytes(header.AsSpan(8), Iterations);
        salt.CopyTo(header, 12);
        iv.CopyTo(header, 12 + SaltSize);

        using var aes = Aes.Create();
        using (var output = new FileStream(destination, FileMode.Create, FileAccess.Write))
        {
            output.Write(header);
            using var input = File.OpenRead(sourceZip);
            using var crypto = new CryptoStream(output, aes.CreateEncryptor(encKey, iv), CryptoStreamMode.Write, leaveOpen: true);
            input.CopyTo(crypto);
            crypto.FlushFinalBlock();
        }

        byte[] tag;
        using (var written = File.OpenRead(destination))
            tag = HMACSHA256.HashData(macKey, written);
        using (var output = new FileStream(destination, FileMode.Append, FileAccess.Write))
        {
            output.Write(tag);
            output.Flush(flushToDisk: true);
        }
    }

    /// <summary>Decrypts <paramref name="source"/> into <paramref name="destinationZip"/>; throws
    /// <see cref="CryptographicException"/> for a wrong password or a damaged file.</summary>
    public static void Decrypt(string source, string destinationZip, string password)
    {
        using var input = File.OpenRead(source);
        var length = input.Length - HeaderSize - TagSize;
        var header = new byte[HeaderSize];
        if (length < IvSize || input.ReadAtLeast(header, HeaderSize, throwOnEndOfStream: false) < HeaderSize
            || !header.AsSpan(0, 8).SequenceEqual(Magic))
            throw new CryptographicException("Not an encrypted backup, or the file is cut.");

        var iterations = BitConverter.ToInt32(header, 8);
        if (iterations is < 1 or > 10_000_000)
            throw new CryptographicException("Damaged backup header.");
        var salt = header.AsSpan(12, SaltSize).ToArray();
        var iv = header.AsSpan(12 + SaltSize, IvSize).ToArray();
        var (encKey, macKey) = DeriveKeys(password, salt, iterations);

        using (var mac = new HMACSHA256(macKey))
        {
            input.Position = 0;
            Pump(input, HeaderSize + length, (buffer, read) => mac.TransformBlock(buffer, 0, read, null, 0));
            mac.TransformFinalBlock([], 0, 0);
            var tag = new byte[TagSize];
            input.ReadExactly(tag);
            if (!CryptographicOperations.FixedTimeEquals(tag, mac.Hash))
                throw new CryptographicException("Wrong password or damaged backup.");
        }

        input.Position = HeaderSize;
        using var aes = Aes.Create();
        using var output = new FileStream(destinationZip, FileMode.Create, FileAccess.Write);
        using var crypto = new CryptoStream(output, aes.CreateDecryptor(encKey, iv), CryptoStreamMode.Write);
        Pump(input, length, (buffer, read) => crypto.Write(buffer, 0, read));
    }

    private static (byte[] Enc, byte[] Mac) DeriveKeys(string password, byte[] salt, int iterations)
    {
        var keys = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, iterations,
            HashAlgorithmName.SHA256, 64);
        return (keys[..32], keys[32..]);
    }

    /// <summary>Hands the next <paramref name="count"/> bytes of <paramref name="input"/> to <paramref name="sink"/>.</summary>
    private static void Pump(Stream input, long count, Action<byte[], int> sink)
    {
        var buffer = new byte[81920];
        while (count > 0)
        {
            var read = input.Read(buffer, 0, (int)Math.Min(buffer.Length, count));
            if (read == 0) throw new EndOfStreamException();
            sink(buffer, read);
            count -= read;
        }
    }
}
