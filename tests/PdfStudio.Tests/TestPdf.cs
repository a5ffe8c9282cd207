using PdfStudio.Core;
using PdfStudio.Core.Writing;

namespace PdfStudio.Tests;

/// <summary>Builds test documents with the project's own writers: blank A4 pages carrying a text layer.</summary>
public static class TestPdf
{
    /// <summary>One A4 page per string; each line of a string becomes one line of text.</summary>
    public static byte[] Make(params string[] pages)
    {
        var s = Open(PdfEngine.BlankPage(595, 842));
        s.Commit(ChangeKind.Pages, () => {
            for (var i = 1; i < pages.Length; i++) s.Pages.AddRange(s.AddSource(PdfEngine.BlankPage(595, 842), "blank").Pages);
        });
        for (var i = 0; i < pages.Length; i++)
        {
            var lines = pages[i].Split('\n');
            s.AddOcrText(s.Pages[i], [.. lines.Select((l, k) => new OcrWord(l, 72, 100 + k * 30, l.Length * 7, 14))]);
        }
        var bytes = s.BuildBytes();
        s.Dispose();
        return bytes;
    }

    public static DocumentSession Open(byte[] bytes, string? password = null) => DocumentSession.Open(bytes, "test.pdf", password);

    public static string Text(byte[] bytes, int page = 0)
    {
        using var s = Open(bytes);
        return s.Text(s.Pages[page]).Text;
    }
}
