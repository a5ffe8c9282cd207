/*
 * Turns the redaction log into CSV bytes: a header row, then one semicolon-separated row per
 * entry, with an optional last column for the covered text. Everything is encoded as UTF-8 behind
 * its byte-order mark.
 */
using System.Text;

namespace PdfStudio.Core;

/// <summary>Maskeringsloggen som CSV (semikolon, UTF-8 med BOM, så att Excel öppnar den direkt).</summary>
public static class RedactionLogExport
{
    public static string KindName(RedactionKind kind) => kind switch
    {
        RedactionKind.Text => "Text",
        RedactionKind.Area => "Område",
        _ => "Hel sida",
    };

    public static byte[] ToCsv(string docName, List<RedactionLogEntry> log, bool withContent)
    {
        // A cell is quoted only when it holds a separator, quote or line break, and inner quotes
        // are doubled, so a"b;c becomes "a""b;c". A null value becomes an empty cell.
        static string Cell(string? v) => v is null ? "" : v.IndexOfAny([';', '"', '\n', '\r']) >= 0 ? $"\"{v.Replace("\"", "\"\"")}\"" : v;
        var sb = new StringBuilder();
        sb.Append("Dokument;Sida;Typ;Grund / text;Av;Tid");
        sb.Append(withContent ? ";Maskerat innehåll\r\n" : "\r\n");
        foreach (var e in log)
        {
            // Page and time skip Cell because integers and this fixed timestamp format hold no
            // separators.
            sb.Append(string.Join(';', Cell(docName), e.Page, Cell(KindName(e.Kind)), Cell(e.Label), Cell(e.Author), e.Time.ToString("yyyy-MM-dd HH:mm:ss")));
            sb.Append(withContent ? ";" + Cell(e.Text) + "\r\n" : "\r\n");
        }
        return [.. Encoding.UTF8.GetPreamble(), .. Encoding.UTF8.GetBytes(sb.ToString())];
    }
}
