/*
 * Contract for versioned documents. Versions are numbered, and AddVersionAsync adds one with an
 * optional note. ExportVersionAsync writes a chosen version number to a destination path. Archive
 * and restore act on the whole document.
 */
using BrinoMex.Core.Common;

namespace BrinoMex.Core.Documents;

public interface IDocumentService
{
    Task<IReadOnlyList<DocumentEntry>> SearchAsync(DocumentQuery query);
    Task<DocumentEntry?> GetAsync(Guid id);

    /// <summary>Creates the document with its first version copied from <paramref name="sourcePath"/>.</summary>
    Task<OperationResult<LegalDocument>> CreateAsync(LegalDocument document, string sourcePath);
    Task<OperationResult> UpdateAsync(LegalDocument document);

    Task<OperationResult<DocumentVersion>> AddVersionAsync(Guid id, string sourcePath, string? note);
    Task<OperationResult> ExportVersionAsync(Guid id, int versionNumber, string destinationPath);

    Task<OperationResult> ArchiveAsync(Guid id, string? reason);
    Task<OperationResult> RestoreAsync(Guid id);
}
