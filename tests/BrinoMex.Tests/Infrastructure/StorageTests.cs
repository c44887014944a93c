/*
 * The repository's copies, reload from disk and failure, and the attachment store's stored file
 * with its size, hash, limit and a missing file.
 */
using System.Security.Cryptography;
using BrinoMex.Core.Abstractions;
using BrinoMex.Core.Files;
using BrinoMex.Core.Tasks;
using BrinoMex.Infrastructure.Storage;
using BrinoMex.Tests.Support;

namespace BrinoMex.Tests.Infrastructure;

public class StorageTests
{
    [Fact]
    public async Task Repository_GivesFreshCopies_AndSurvivesReload()
    {
        using var host = new TestHost();
        var tasks = host.Get<IRepository<OfficeTask>>();
        var task = new OfficeTask { Title = "File the appeal" };
        await tasks.AddAsync(task);
        // Changing the object after AddAsync must not change the stored task, so the repository
        // keeps its own copy.
        task.Title = "changed after add";

        var read = (await tasks.GetByIdAsync(task.Id))!;
        // Changing a copy returned by GetByIdAsync must not change what the next read returns.
        read.Title = "changed after read";
        Assert.Equal("File the appeal", (await tasks.GetByIdAsync(task.Id))!.Title);

        read.Title = "Updated";
        await tasks.UpdateAsync(read);
        await tasks.AddAsync(new OfficeTask { Title = "Second" });
        // Deleting an unknown id is silent. Updating an entity that was never added throws
        // StorageException.
        await tasks.DeleteAsync(Guid.NewGuid());
        await Assert.ThrowsAsync<StorageException>(() => tasks.UpdateAsync(new OfficeTask()));

        // A second repository over the same store and paths reads from disk, so the update and the
        // later add must have been written, in insertion order.
        var reloaded = new JsonRepository<OfficeTask>(host.Get<JsonFileStore>(), host.Paths);
        Assert.Equal(["Updated", "Second"], (await reloaded.GetAllAsync()).Select(t => t.Title));
        Assert.Equal(1, await reloaded.CountAsync(t => t.Title == "Second"));
        // No temporary files are left in the data folder once writes complete.
        Assert.Empty(Directory.GetFiles(host.Paths.DataDirectory, "*.tmp"));

        // Corrupting tasks.json makes a fresh repository fail with StorageException on its first
        // read rather than returning an empty list.
        File.WriteAllText(Path.Combine(host.Paths.DataDirectory, "tasks.json"), "{ not json");
        var broken = new JsonRepository<OfficeTask>(host.Get<JsonFileStore>(), host.Paths);
        await Assert.ThrowsAsync<StorageException>(() => broken.GetAllAsync());
    }

    [Fact]
    public async Task AttachmentStore_KeepsSizeAndHash_RefusesOversize_MissingFileIsNull()
    {
        using var host = new TestHost();
        var store = host.Get<IAttachmentStore>();
        var source = Path.Combine(host.Paths.Root, "contract.pdf");
        File.WriteAllBytes(source, [1, 2, 3, 4, 5]);

        // The file is copied under Attachments/contracts/. Its size and its SHA-256, as lowercase
        // hex, are recorded from the source bytes.
        var stored = await store.SaveAsync(source, "contracts");

        Assert.Equal(5, stored.Size);
        Assert.Equal("contract.pdf", stored.OriginalName);
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(source))), stored.Sha256);
        Assert.StartsWith("Attachments/contracts/", stored.RelativePath);
        Assert.True(await store.VerifyAsync(stored));
        // The view copy is a separate file with the same five bytes.
        var copy = await store.CreateViewCopyAsync(stored);
        Assert.Equal([1, 2, 3, 4, 5], File.ReadAllBytes(copy));

        // Once the stored file is deleted, GetFullPath returns null and verification fails.
        File.Delete(store.GetFullPath(stored)!);
        Assert.Null(store.GetFullPath(stored));
        Assert.False(await store.VerifyAsync(stored));

        // The source is grown to one byte over MaxBytes, and saving it is refused with
        // StorageException.
        using (var big = File.Create(source))
            big.SetLength(IAttachmentStore.MaxBytes + 1);
        await Assert.ThrowsAsync<StorageException>(() => store.SaveAsync(source, "contracts"));
    }
}
