/*
 * Helpers that build PDFsharp objects for writing and read values back from them. On the writing
 * side, numbers are rounded to 4 decimals and keys get a leading slash. Form wraps a
 * ContentBuilder's Latin-1 bytes as a Form XObject stream and registers it for an indirect
 * reference. On the reading side, Deref resolves references, and Numbers, Number, Str and NameOf
 * coerce items to plain values, giving null when the shape does not match.
 */
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;

namespace PdfStudio.Core.Writing;

/// <summary>
/// Små byggstenar för PDF-objekt via PDFsharps legacy-DOM.
/// </summary>
public static class Pdf
{
    /// <summary>
    /// Each value is rounded to 4 decimals before becoming a PdfReal, e.g. 0.123456 becomes 0.1235.
    /// </summary>
    public static PdfArray Arr(PdfDocument doc, params double[] values)
        => new(doc, values.Select(v => (PdfItem)new PdfReal(Math.Round(v, 4))).ToArray());

    /// <summary>Färgarray av en Rgb-tupel.</summary>
    public static PdfArray Color(PdfDocument doc, Rgb c) => Arr(doc, c.R, c.G, c.B);

    public static PdfArray Rect(PdfDocument doc, Core.PdfRect r) => Arr(doc, r.X1, r.Y1, r.X2, r.Y2);

    /// <summary>Textsträng med Unicode-kodning.</summary>
    public static PdfString Text(string s) => new(s, PdfStringEncoding.Unicode);

    /// <summary>
    /// Writes the date in PDF D: form to the second with no time-zone suffix, stored with raw
    /// encoding rather than Unicode.
    /// </summary>
    public static PdfString Date(DateTime d) => new($"D:{d:yyyyMMddHHmmss}", PdfStringEncoding.RawEncoding);

    /// <summary>
    /// A slash is added only when missing, so "Form" and "/Form" give the same name.
    /// </summary>
    public static PdfName Name(string n) => new(n.StartsWith('/') ? n : "/" + n);

    /// <summary>Registrerar objektet i dokumentet och returnerar referensen.</summary>
    public static PdfReference Register(PdfDocument doc, PdfDictionary d)
    {
        // Adding the dictionary to the document's objects makes it indirect, so its Reference can
        // be returned and used elsewhere.
        doc.Internals.AddObject(d);
        return d.Reference;
    }

    public static PdfDictionary Dict(PdfDocument doc, params (string key, PdfItem value)[] items)
    {
        PdfDictionary d = new(doc);
        // Keys get the same slash handling as Name, and a repeated key overwrites the earlier
        // value.
        foreach ((string key, PdfItem value) in items)
            d.Elements[key.StartsWith('/') ? key : "/" + key] = value;
        return d;
    }

    /// <summary>Skapar en Form XObject med given content och returnerar referensen.</summary>
    public static PdfReference Form(PdfDocument doc, Core.PdfRect bbox, ContentBuilder content,
        PdfDictionary? resources = null, double[]? matrix = null)
    {
        // When no matrix is given, the identity [1 0 0 1 0 0] is used.
        PdfDictionary dict = Dict(doc,
            ("Type", Name("XObject")),
            ("Subtype", Name("Form")),
            ("BBox", Rect(doc, bbox)),
            ("Matrix", Arr(doc, matrix ?? new double[] { 1, 0, 0, 1, 0, 0 })));
        // Without resources, no /Resources entry is written.
        if (resources != null) dict.Elements["/Resources"] = resources;
        dict.CreateStream(content.ToBytes());
        return Register(doc, dict);
    }

    /// <summary>Inbyggd Helvetica med WinAnsi-kodning.</summary>
    public static PdfDictionary HelveticaFont(PdfDocument doc) => Dict(doc,
        ("Type", Name("Font")), ("Subtype", Name("Type1")),
        ("BaseFont", Name("Helvetica")), ("Encoding", Name("WinAnsiEncoding")));

    /// <summary>Följer en indirekt referens till dess värde.</summary>
    public static PdfItem? Deref(PdfItem? item) => item is PdfReference r ? r.Value : item;

    /// <summary>
    /// Accepts a numeric array, a PdfRectangle or a single real or integer; any other item, or an
    /// array with a non-numeric element, yields null.
    /// </summary>
    public static double[]? Numbers(PdfItem? item)
    {
        item = Deref(item);
        if (item is PdfArray a)
        {
            double[] o = new double[a.Elements.Count];
            for (int i = 0; i < o.Length; i++)
            {
                // Elements are dereferenced one by one, so arrays holding indirect numbers also
                // convert.
                PdfItem? e = Deref(a.Elements[i]);
                if (e is PdfReal r) o[i] = r.Value;
                else if (e is PdfInteger n) o[i] = n.Value;
                else if (e is PdfLongInteger l) o[i] = l.Value;
                else return null;
            }
            return o;
        }
        if (item is PdfRectangle rect) return new[] { rect.X1, rect.Y1, rect.X2, rect.Y2 };
        if (item is PdfReal r1) return new[] { r1.Value };
        if (item is PdfInteger n1) return new[] { (double)n1.Value };
        return null;
    }

    /// <summary>
    /// Only a one-element result counts: 5 or [5] gives 5, while [1 2] gives null.
    /// </summary>
    public static double? Number(PdfItem? item) => Numbers(item) is { Length: 1 } v ? v[0] : null;

    public static string? Str(PdfItem? item) => Deref(item) is PdfString s ? s.Value : null;

    /// <summary>
    /// The slash is trimmed, so /Form returns "Form", the reverse of Name.
    /// </summary>
    public static string? NameOf(PdfItem? item) => Deref(item) is PdfName n ? n.Value.TrimStart('/') : null;
}
