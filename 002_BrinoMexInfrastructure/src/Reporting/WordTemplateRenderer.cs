/*
 * Word (.docx) templates through the Open XML SDK: checks that a file opens as a Word document,
 * lists its {{key}} placeholders and writes a filled copy. Word often splits one typed placeholder
 * over several runs (spelling marks, formatting, editing sessions), so each paragraph's text is
 * read as one string and a replacement is written back across the runs it spans. The body,
 * headers, footers, footnotes and endnotes are all searched.
 */
using System.Text.RegularExpressions;
using BrinoMex.Core.Templates;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace BrinoMex.Infrastructure.Reporting;

/// <summary>Validates, inspects and fills Word templates.</summary>
public sealed partial class WordTemplateRenderer : ITemplateRenderer
{
    [GeneratedRegex(@"\{\{([^{}]+)\}\}")]
    private static partial Regex PlaceholderPattern();

    /// <summary>Null when the file opens as a Word document, else the text key of the problem.</summary>
    public string? Validate(string path)
    {
        try
        {
            using var doc = WordprocessingDocument.Open(path, false);
            return doc.MainDocumentPart?.Document?.Body is null ? "Err_TemplateDocxOnly" : null;
        }
        catch (Exception ex) when (ex is OpenXmlPackageException or InvalidDataException or FormatException or IOException)
        {
            return "Err_TemplateDocxOnly";
        }
    }

    /// <summary>The bare keys of the placeholders in document order, a key once for each use.</summary>
    public IReadOnlyList<string> FindPlaceholders(string path)
    {
        using var doc = WordprocessingDocument.Open(path, false);
        return Roots(doc).SelectMany(Paragraphs)
            .SelectMany(texts => PlaceholderPattern().Matches(string.Concat(texts.Select(t => t.Text))))
            .Select(m => m.Groups[1].Value.Trim()).Where(k => k.Length > 0).ToList();
    }

    /// <summary>Copies the template to <paramref name="outputPath"/> and fills it; returns the
    /// placeholders that <paramref name="values"/> has no value for, each once. These stay as
    /// written.</summary>
    public IReadOnlyList<string> Render(string templatePath, string outputPath, IReadOnlyDictionary<string, string> values)
    {
        File.Copy(templatePath, outputPath, overwrite: true);
        var unfilled = new List<string>();
        using var doc = WordprocessingDocument.Open(outputPath, true);
        foreach (var texts in Roots(doc).SelectMany(Paragraphs))
        {
            var joined = string.Concat(texts.Select(t => t.Text));
            // From the last match back, so the offsets of the earlier ones stay valid.
            foreach (var m in PlaceholderPattern().Matches(joined).Reverse())
            {
                var key = m.Groups[1].Value.Trim();
                if (values.TryGetValue(key, out var value)) Replace(texts, m.Index, m.Length, value ?? "");
                else if (key.Length > 0 && !unfilled.Contains(key)) unfilled.Add(key);
            }
        }
        return unfilled;
    }

    /// <summary>Puts <paramref name="value"/> in place of the characters
    /// [start, start + length) of the paragraph's joined text: the first run it touches takes the
    /// value, the runs after it lose their share of the placeholder.</summary>
    private static void Replace(List<Text> texts, int start, int length, string value)
    {
        int end = start + length, offset = 0;
        bool placed = false;
        foreach (var t in texts)
        {
            var s = t.Text;
            int from = Math.Max(start - offset, 0), to = Math.Min(end - offset, s.Length);
            offset += s.Length;
            if (from >= s.Length || to <= 0) continue;
            t.Text = s[..from] + (placed ? "" : value) + s[to..];
            t.Space = SpaceProcessingModeValues.Preserve;
            placed = true;
        }
    }

    private static IEnumerable<OpenXmlPartRootElement> Roots(WordprocessingDocument doc)
    {
        var main = doc.MainDocumentPart;
        if (main?.Document is null) yield break;
        yield return main.Document;
        foreach (var h in main.HeaderParts) if (h.Header is not null) yield return h.Header;
        foreach (var f in main.FooterParts) if (f.Footer is not null) yield return f.Footer;
        if (main.FootnotesPart?.Footnotes is { } notes) yield return notes;
        if (main.EndnotesPart?.Endnotes is { } endnotes) yield return endnotes;
    }

    /// <summary>The text elements of each paragraph in order. A paragraph inside a text box is
    /// its own paragraph, not part of the one that holds the box.</summary>
    private static IEnumerable<List<Text>> Paragraphs(OpenXmlPartRootElement root) =>
        root.Descendants<Text>()
            .GroupBy(t => t.Ancestors<Paragraph>().FirstOrDefault())
            .Where(g => g.Key is not null)
            .Select(g => g.ToList()).ToList();
}
