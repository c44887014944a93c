/*
 * Template record in the Templates collection, with an audited name, an optional type from the
 * DocumentTypes list, an optional description and an attached stored file.
 */
using BrinoMex.Core.Common;
using BrinoMex.Core.Files;

namespace BrinoMex.Core.Templates;

/// <summary>نموذج نصي (عقد/صحيفة/مذكرة) بمتغيرات <c>{{placeholder}}</c>.</summary>
[Collection("Templates")]
public class DocumentTemplate : BusinessRecord
{
    [AuditField("Field_Name")]
    public string Name { get; set; } = "";

    [AuditField("Field_DocumentType", LookupList = "DocumentTypes")]
    public Guid? TypeId { get; set; }

    [AuditField("Field_Description")]
    public string? Description { get; set; }

    /// <summary>
    /// Starts as an empty instance, so a new template's file is not null.
    /// </summary>
    public StoredFile File { get; set; } = new();
}
