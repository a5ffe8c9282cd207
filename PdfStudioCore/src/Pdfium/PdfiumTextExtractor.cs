namespace PdfStudio.Core.Pdfium;

/// <summary>Hela dokumentets text för export till textfil.</summary>
public static class PdfiumTextExtractor
{
    public static string ExtractAll(PdfiumDocument pdf) =>
        // Line endings are normalised to CRLF by first collapsing CRLF to LF, so existing CRLF
        // does not become CR CR LF. Pages are separated by one blank line.
        string.Join("\r\n\r\n", Enumerable.Range(0, pdf.PageCount).Select(i => pdf.GetText(i).Text.Replace("\r\n", "\n").Replace("\n", "\r\n").TrimEnd()));
}
