/*
 * Converts a plain-text file and an RTF file through the LibreOffice-backed converter service,
 * each in its own temporary folder, and checks that the accented greeting reaches the resulting
 * PDF's text layer.
 */
using PdfStudio.Core.Services;

namespace PdfStudio.Tests;

/// <summary>LibreOffice keeps its profile in the data folder, which <see cref="ServiceTests"/> points elsewhere and deletes.</summary>
[Collection("environment")]
public class ConversionTests
{
    [Theory]
    [InlineData("brev.txt", "Hej från textfilen")]
    [InlineData("brev.rtf", @"{\rtf1\ansi Hej fr\'e5n RTF}")]
    public async Task DocumentBecomesPdfThroughLibreOffice(string name, string content)
    {
        var dir = Directory.CreateTempSubdirectory("pdfstudio-test-").FullName;
        var path = Path.Combine(dir, name);
        File.WriteAllText(path, content, name.EndsWith(".rtf") ? System.Text.Encoding.Latin1 : System.Text.Encoding.UTF8);
        var pdf = await Converter.ToPdfAsync(path);
        // Assert.Matches reads the expected text as a regular expression, and both inputs must
        // yield the same accented word after conversion.
        Assert.Matches("Hej från", TestPdf.Text(pdf));
        Directory.Delete(dir, true);
    }
}
