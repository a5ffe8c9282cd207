using System.Text;

namespace PdfStudio.Core.Writing;

/// <summary>Helvetica AFM widths (code 32..126; /1000 em) for close-enough wrapping
/// and line widths, plus a WinAnsi sanitizer so every drawn string is single-byte
/// encodable. Accented letters are measured as their base letter.</summary>
public static class Helvetica
{
    private static readonly Encoding WinAnsi;
    /// <summary>
    /// Indexed by character code minus 32, covering codes 32 to 126 only.
    /// </summary>
    private static readonly int[] Ascii = [
        278, 278, 355, 556, 556, 889, 667, 191, 333, 333, 389, 584, 278, 333, 278, 278,
        556, 556, 556, 556, 556, 556, 556, 556, 556, 556, 278, 278, 584, 584, 584, 556,
        1015, 667, 667, 722, 722, 667, 611, 778, 722, 278, 500, 667, 556, 833, 722, 778,
        667, 778, 722, 667, 611, 722, 667, 944, 667, 667, 611, 278, 278, 278, 469, 556,
        333, 556, 556, 500, 556, 556, 278, 556, 556, 222, 222, 500, 222, 833, 556, 556,
        556, 556, 333, 500, 278, 556, 500, 722, 500, 500, 500, 334, 260, 334, 584];

    static Helvetica()
    {
        // Code page 1252 is not available on .NET without registering this provider.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        // Replacement fallback turns unencodable characters into '?', which Sanitize detects.
        WinAnsi = Encoding.GetEncoding(1252, EncoderFallback.ReplacementFallback, DecoderFallback.ReplacementFallback);
    }

    public static double CharWidth(char ch)
    {
        if (ch is >= (char)32 and <= (char)126) return Ascii[ch - 32];
        // Decomposition leaves the base letter first, so accented letters take its width. A lone
        // surrogate half cannot be normalized and is measured like the '?' that Sanitize makes of it.
        char folded = char.IsSurrogate(ch) ? '?' : ch.ToString().Normalize(NormalizationForm.FormD)[0]; // "é" -> "e"
        if (folded is >= (char)32 and <= (char)126) return Ascii[folded - 32];
        // Non-ASCII, non-decomposable characters fall back to 556 unless listed.
        return ch switch { '–' => 556, '—' => 1000, '‘' or '’' => 222, '“' or '”' => 333, '€' => 556, _ => 556 };
    }

    public static double Width(string s, double size) => s.Sum(CharWidth) * size / 1000;

    /// <summary>
    /// Bold is approximated as 6% wider than regular.
    /// </summary>
    public static double BoldWidth(string s, double size) => Width(s, size) * 1.06;

    /// <summary>WinAnsi-safe text: preserved when it encodes (accents, €, –),
    /// replaced with '?' when it doesn't (emoji), tabs become spaces,
    /// soft hyphens dropped.</summary>
    public static string Sanitize(string s)
    {
        var sb = new StringBuilder(s.Length);
        foreach (char ch in s)
        {
            if (ch == '\t') sb.Append(' ');
            else if (ch == '\u00AD') continue; // soft hyphen
            else
            {
                byte[] b = WinAnsi.GetBytes(ch.ToString());
                // A real '?' is kept; a '?' produced by the fallback marks the character as
                // unencodable.
                sb.Append(b.Length == 1 && (b[0] != '?' || ch == '?') ? ch : '?');
            }
        }
        return sb.ToString();
    }

    /// <summary>Parenthesized literal string escape, sanitized. WinAnsi bytes are
    /// emitted raw (inside a literal string every byte ≥ 0x20 is literal,
    /// high bytes included — no octal needed); only delimiters and controls are
    /// escaped.</summary>
    public static string Literal(string s)
    {
        byte[] src = WinAnsi.GetBytes(Sanitize(s));
        var sb = new StringBuilder("(");
        foreach (byte b in src)
        {
            char c = (char)b;
            switch (c)
            {
                case '(': sb.Append("\\("); continue;
                case ')': sb.Append("\\)"); continue;
                case '\\': sb.Append("\\\\"); continue;
            }
            // Control bytes are written as three-digit octal escapes, e.g. byte 10 becomes \012.
            if (b < 32) sb.Append('\\').Append(Convert.ToString(b, 8).PadLeft(3, '0'));
            else sb.Append(c);
        }
        return sb.Append(')').ToString();
    }

    /// <summary>Greedy word wrap on explicit \n, with mid-word character break
    /// for words wider than the box.</summary>
    public static List<string> Wrap(string text, double size, double maxWidth)
    {
        var lines = new List<string>();
        // CR LF and lone CR are both turned into \n, and each paragraph starts a new line, so an
        // empty paragraph gives an empty line.
        foreach (string paragraph in text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
        {
            string line = "";
            // The capturing group keeps whitespace runs as their own chunks.
            foreach (string chunkRaw in System.Text.RegularExpressions.Regex.Split(paragraph, @"(\s+)"))
            {
                // Whitespace runs are appended as-is so internal spacing survives.
                if (chunkRaw.Length == 0) continue;
                string candidate = line + chunkRaw;
                // A non-empty line is ended here; an over-wide first chunk is only broken below.
                if (Width(candidate.TrimEnd(), size) > maxWidth)
                {
                    if (line.Length > 0) lines.Add(line.TrimEnd());
                    // Leading whitespace is dropped from the first chunk of a wrapped line.
                    line = chunkRaw.TrimStart();
                    // Break pathological long words by character.
                    while (line.Length > 1 && Width(line, size) > maxWidth)
                    {
                        int cut = line.Length - 1;
                        while (cut > 1 && Width(line[..cut], size) > maxWidth) cut--;
                        lines.Add(line[..cut]);
                        line = line[cut..];
                    }
                }
                else
                    line = candidate;
            }
            lines.Add(line.TrimEnd());
        }
        return lines;
    }

    /// <summary>Invariant-culture double formatting for content streams.</summary>
    public static string Fmt(double v) => v.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
}
