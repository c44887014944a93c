/*
 * Data models for legal documents. A document carries audited metadata and a list of versions,
 * each with its own StoredFile. The current version is worked out from the highest Number and is
 * not serialized. DocumentQuery holds optional filters for listings, and DocumentEntry pairs a
 * document with its case.
 */
using System.Text.Json.Serialization;
using BrinoMex.Core.Common;
using BrinoMex.Core.Files;

namespace BrinoMex.Core.Documents;

/// A version of the document file – the file lives in the file store.
public sealed class DocumentVersion
{
    public int Number { get; set; }
    public StoredFile File { get; set; } = new();
    /// <summary>
    /// Set to local time when the version object is created.
    /// </summary>
    public DateTime UploadedAt { get; set; } = DateTime.Now;
    public string UploadedByName { get; set; } = "";
    public Guid? UploadedBy { get; set; }
    public string? Note { get; set; }
}

/// An indexed legal document (deed, contract, photocopy…).
/// Every version keeps its own <see cref="StoredFile"/>; the current one is
/// <see cref="Current"/>.
[Collection("Documents")]
public class LegalDocument : BusinessRecord
{
    [AuditField("Field_Title")]
    public string Title { get; set; } = "";
    [AuditField("Field_DocumentType", LookupList = "DocumentTypes")]
    public Guid? TypeId { get; set; }
    [AuditField("Field_Client", Reference = "client")]
    public Guid? ClientId { get; set; }
    [AuditField("Field_Case", Reference = "case")]
    public Guid? CaseId { get; set; }
    /// <summary>
    /// Defaults to today's local date, with no time part.
    /// </summary>
    [AuditField("Field_DocumentDate")]
    public DateTime Date { get; set; } = DateTime.Today;
    [AuditField("Field_Description")]
    public string? Description { get; set; }

    /// The template this document was created from, if any.
    public Guid? TemplateId { get; set; }
    /// <summary>
    /// Empty for a new document, so Current is null. With Numbers 1, 3, 2, Current is version 3.
    /// When Numbers tie, the stable OrderBy picks the tied version that comes last in the list.
    /// </summary>
    public List<DocumentVersion> Versions { get; set; } = [];

    /// The current version (the highest <see cref="DocumentVersion.Number"/>).
    [JsonIgnore]
    public DocumentVersion? Current => Versions.OrderBy(v => v.Number).LastOrDefault();
}

/// Optional filters for listing documents.
public sealed class DocumentQuery
{
    public string? Search { get; set; }
    public Guid? TypeId { get; set; }
    public Guid? ClientId { get; set; }
    public Guid? CaseId { get; set; }
    /// Includes the archived documents in the result as well.
    public bool IncludeArchived { get; set; }
}

/// A <see cref="LegalDocument"/> row as read for listings, with its case;
/// null when the document has no case.
public sealed record DocumentEntry(LegalDocument Document, Cases.Case? Case);
