/*
 * Presents one document version for the history list, with left-to-right marks around the size and
 * upload time so their digits keep their order inside Arabic text.
 */
using BrinoMex.Core.Documents;

namespace BrinoMex.App.ViewModels.Modules;

/// <summary>سطر في سجل الإصدارات مع البيانات الجاهزة للعرض.</summary>
public sealed record VersionRow(DocumentVersion Version, bool IsCurrent)
{
    public int Number => Version.Number;
    public string FileName => Version.File.OriginalName;
    public string SizeText => Lrm + FileSizeText.Format(Version.File.Size) + Lrm;
    public string UploadedText => $"{Lrm}{Version.UploadedAt:dd/MM/yyyy HH:mm}{Lrm} · {Version.UploadedByName}";
    public string? Note => Version.Note;

    /// <summary>علامة LRM (من اليسار لليمين) حول الأرقام المعزولة حتى ما تنعكس داخل السطر العربي.</summary>
    private const string Lrm = "\u200E";
}
