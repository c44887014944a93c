/*
 * The JSON files under the data root: one set of serializer options shared by every store and the
 * backup manifest, reads that give a fresh object each time, and durable writes through a temp file
 * that replaces the target only once it is flushed to disk. Every write passes the read-only guard.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using BrinoMex.Core.Abstractions;
using BrinoMex.Core.Licensing;

namespace BrinoMex.Infrastructure.Storage;

/// <summary>Reads and writes whole JSON documents on disk for the stores.</summary>
public sealed class JsonFileStore(ILicenseGate gate)
{
    private readonly SemaphoreSlim _writeLock = new(1, 1);

    /// <summary>The serializer options of every stored file and of the backup manifest.</summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>Throws <see cref="ReadOnlyModeException"/> when the licence allows no writes
    /// and no licensing write scope is active.</summary>
    public static void EnsureWritable(ILicenseGate gate)
    {
        if (!gate.CanWrite && !SystemWriteScope.IsActive) throw new ReadOnlyModeException();
    }

    /// <summary>The document in <paramref name="path"/>, or default when the file does not exist.</summary>
    public async Task<T?> ReadAsync<T>(string path, CancellationToken ct = default)
    {
        try
        {
            if (!File.Exists(path))
                return default;
            await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            return await JsonSerializer.DeserializeAsync<T>(stream, Options, ct);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            throw new StorageException($"Cannot read {path}: {ex.Message}", ex);
        }
    }

    /// <summary>Writes <paramref name="value"/> to <paramref name="path"/>: a temp file beside it,
    /// flushed to disk, then moved over the target.</summary>
    public async Task WriteAsync<T>(string path, T value, CancellationToken ct = default)
    {
        EnsureWritable(gate);
        var temp = path + ".tmp";
        await _writeLock.WaitAsync(ct);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            await using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                await JsonSerializer.SerializeAsync(stream, value, Options, ct);
                stream.Flush(flushToDisk: true);
            }
            File.Move(temp, path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException or JsonException)
        {
            TryDelete(temp);
            throw new StorageException($"Cannot write {path}: {ex.Message}", ex);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    /// <summary>Deletes a leftover temp file, if it can.</summary>
    internal static void TryDelete(string path)
    {
        try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
