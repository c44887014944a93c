/*
 * Attached files under Files/<root>/<category>, each stored under a new unique name with its
 * original name, size and SHA-256 kept in the StoredFile handle. Saving copies through a temp file
 * and refuses files over MaxBytes; saving and deleting pass the read-only guard, while reading,
 * viewing and exporting copies do not.
 */
using System.Security.Cryptography;
using BrinoMex.Core.Abstractions;
using BrinoMex.Core.Files;
using BrinoMex.Core.Licensing;

namespace BrinoMex.Infrastructure.Storage;

/// <inheritdoc cref="IAttachmentStore"/>
public sealed class FileAttachmentStore(IAppPaths paths, ILicenseGate gate) : IAttachmentStore
{
    public async Task<StoredFile> SaveAsync(string sourcePath, string category, string root = IAttachmentStore.AttachmentsRoot)
    {
        JsonFileStore.EnsureWritable(gate);
        var source = new FileInfo(sourcePath);
        if (source.Exists && source.Length > IAttachmentStore.MaxBytes)
            throw new StorageException($"{source.Name} is larger than {IAttachmentStore.MaxBytes} bytes.");

        var relative = Path.Combine(root, category, Guid.NewGuid().ToString("N") + source.Extension);
        var target = Path.Combine(paths.FilesDirectory, relative);
        var temp = target + ".tmp";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            byte[] hash;
            await using (var input = source.OpenRead())
            await using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write))
            {
                using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                var buffer = new byte[81920];
                int read;
                while ((read = await input.ReadAsync(buffer)) > 0)
                {
                    sha.AppendData(buffer, 0, read);
                    await output.WriteAsync(buffer.AsMemory(0, read));
                }
                output.Flush(flushToDisk: true);
                hash = sha.GetHashAndReset();
            }
            File.Move(temp, target);
            return new StoredFile
            {
                RelativePath = relative.Replace('\\', '/'),
                OriginalName = source.Name,
                Size = source.Length,
                Sha256 = Convert.ToHexStringLower(hash),
            };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            JsonFileStore.TryDelete(temp);
            throw new StorageException($"Cannot store {source.Name}: {ex.Message}", ex);
        }
    }

    /// <summary>The stored file's full path, or null when it is not there.</summary>
    public string? GetFullPath(StoredFile file)
    {
        if (string.IsNullOrEmpty(file.RelativePath)) return null;
        var path = Path.Combine(paths.FilesDirectory, file.RelativePath);
        return File.Exists(path) ? path : null;
    }

    /// <summary>True when the stored file is there with its recorded size and SHA-256.</summary>
    public async Task<bool> VerifyAsync(StoredFile file)
    {
        var path = GetFullPath(file);
        if (path is null || new FileInfo(path).Length != file.Size) return false;
        await using var stream = File.OpenRead(path);
        var hash = await SHA256.HashDataAsync(stream);
        return string.Equals(Convert.ToHexString(hash), file.Sha256, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>A copy under the system temp folder, with the original name, for opening in another program.</summary>
    public async Task<string> CreateViewCopyAsync(StoredFile file)
    {
        var folder = Path.Combine(Path.GetTempPath(), "BrinoMex-view", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        var copy = Path.Combine(folder, Path.GetFileName(file.OriginalName));
        await ExportAsync(file, copy);
        return copy;
    }

    public async Task ExportAsync(StoredFile file, string destinationPath)
    {
        var path = GetFullPath(file) ?? throw new FileNotFoundException(file.OriginalName);
        await using var input = File.OpenRead(path);
        await using var output = new FileStream(destinationPath, FileMode.Create, FileAccess.Write);
        await input.CopyToAsync(output);
    }

    /// <summary>Deletes a template's stored file; false when it was not there.</summary>
    public bool DeleteTemplateFile(StoredFile file)
    {
        JsonFileStore.EnsureWritable(gate);
        var path = GetFullPath(file);
        if (path is null) return false;
        File.Delete(path);
        return true;
    }
}
