/*
 * Builds small Word files for the template tests: each paragraph is given as the texts of its
 * runs, so a test can split a placeholder across runs as Word does. Reads a file's text back.
 */
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace BrinoMex.Tests.Templates;

internal static class Docx
{
    /// <summary>Writes a .docx whose body holds one paragraph for each array of run texts.</summary>
    public static string Write(string path, params string[][] paragraphs)
    {
        using var doc = WordprocessingDocument.Create(path, DocumentFormat.OpenXml.WordprocessingDocumentType.Document);
        var main = doc.AddMainDocumentPart();
        main.Document = new Document(new Body(paragraphs.Select(runs =>
            new Paragraph(runs.Select(t => new Run(new W.Text(t) { Space = DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve }))))));
        return path;
    }

    /// <summary>The text of each body paragraph.</summary>
    public static List<string> Read(string path)
    {
        using var doc = WordprocessingDocument.Open(path, false);
        return doc.MainDocumentPart!.Document!.Body!.Elements<Paragraph>().Select(p => p.InnerText).ToList();
    }
}
