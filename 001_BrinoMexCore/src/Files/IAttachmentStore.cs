/*
 * File store contract: SaveAsync places a source file under a root folder and category and returns
 * the StoredFile handle that every other member takes. MaxBytes is 200 × 1024 × 1024 = 209,715,200
 * bytes.
 */
namespace BrinoMex.Core.Files;

public interface IAttachmentStore
{
    public const long MaxBytes = 200L * 1024 * 1024;
    public const string AttachmentsRoot = "Attachments";
    public const string DocumentsRoot = "Documents";
    public const string TemplatesRoot = "Templates";

    Task<StoredFile> SaveAsync(string sourcePath, string category, string root = AttachmentsRoot);
    string? GetFullPath(StoredFile file);
    Task<bool> VerifyAsync(StoredFile file);
    Task<string> CreateViewCopyAsync(StoredFile file);
    Task ExportAsync(StoredFile file, string destinationPath);
    bool DeleteTemplateFile(StoredFile file);
}
