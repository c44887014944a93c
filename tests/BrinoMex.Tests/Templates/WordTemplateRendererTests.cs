/*
 * The Word renderer: a placeholder that Word split across runs is found and filled, Arabic keys
 * included; one without a value stays and is reported; a file that is not a Word document fails
 * validation with its text key.
 */
using BrinoMex.Infrastructure.Reporting;

namespace BrinoMex.Tests.Templates;

public class WordTemplateRendererTests
{
    [Fact]
    public void SplitRunPlaceholders_AreFoundAndFilled_UnknownReported()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var source = Docx.Write(Path.Combine(dir, "t.docx"),
            ["Dear {{اسم_", "العميل", "}}, case {", "{ رقم_القضية }}."],
            ["{{missing}} and {{اسم_العميل}}"]);
        var renderer = new WordTemplateRenderer();

        Assert.Null(renderer.Validate(source));
        Assert.Equal(["اسم_العميل", "رقم_القضية", "missing", "اسم_العميل"], renderer.FindPlaceholders(source));

        var output = Path.Combine(dir, "out.docx");
        var unfilled = renderer.Render(source, output,
            new Dictionary<string, string> { ["اسم_العميل"] = "سالم", ["رقم_القضية"] = "C-7" });

        Assert.Equal(["missing"], unfilled);
        Assert.Equal(["Dear سالم, case C-7.", "{{missing}} and سالم"], Docx.Read(output));
        Assert.Equal(4, renderer.FindPlaceholders(source).Count);

        var notWord = Path.Combine(dir, "fake.docx");
        File.WriteAllText(notWord, "plain text");
        Assert.Equal("Err_TemplateDocxOnly", renderer.Validate(notWord));
        File.WriteAllBytes(notWord, []);
        Assert.Equal("Err_TemplateDocxOnly", renderer.Validate(notWord));
        using (var book = new ClosedXML.Excel.XLWorkbook())
        {
            book.AddWorksheet("S");
            book.SaveAs(Path.Combine(dir, "sheet.xlsx"));
        }
        File.Copy(Path.Combine(dir, "sheet.xlsx"), notWord, overwrite: true);
        Assert.Equal("Err_TemplateDocxOnly", renderer.Validate(notWord));
    }
}
