using System.Collections.Generic;
using System.Linq;

namespace PdfStudio.Core;

public readonly record struct Rgb(double R, double G, double B)
{
    /// <summary>
    /// ToHex rounds each 0..1 channel to 0..255 and writes two uppercase hex digits per channel, so
    /// Yellow (1, 0.92, 0.23) gives 255, 234.6→235, 58.65→59 and becomes #FFEB3B.
    /// </summary>
    public string ToHex() =>
        $"#{(int)System.Math.Round(R * 255):X2}{(int)System.Math.Round(G * 255):X2}{(int)System.Math.Round(B * 255):X2}";

    public static Rgb FromHex(string hex)
    {
        // One leading '#' or more is stripped and the rest parsed as base 16, so a non-hex string
        // throws; the shifts and masks read only the low 24 bits as R, G and B, and #FFEB3B comes
        // back as G = 235/255 ≈ 0.9216, which ToHex turns into EB again.
        int v = System.Convert.ToInt32(hex.TrimStart('#'), 16);
        return new((v >> 16 & 255) / 255.0, (v >> 8 & 255) / 255.0, (v & 255) / 255.0);
    }

    // Marker colours; HighlightColors is the built-in default highlight set.
    public static readonly Rgb Black  = new(0, 0, 0),
                               Yellow = new(1.0, 0.92, 0.23),
                               Green  = new(0.55, 0.9, 0.45),
                               Blue   = new(0.45, 0.75, 1.0),
                               Pink   = new(1.0, 0.55, 0.78),
                               Orange = new(1.0, 0.72, 0.30),
                               Red    = new(0.88, 0.16, 0.16);

    /// <summary>
    /// Yellow comes first in this set.
    /// </summary>
    public static readonly Rgb[] HighlightColors = { Yellow, Green, Blue, Pink, Orange };
}

/// <summary>PDF-space rectangle (origin bottom-left). All annotation geometry lives in PDF space.</summary>
public readonly record struct PdfRect(double X1, double Y1, double X2, double Y2)
{
    public double Width => X2 - X1;
    public double Height => Y2 - Y1;

    /// <summary>
    /// Min and max reorder the two corners so X1 ≤ X2 and Y1 ≤ Y2 whichever way they were given,
    /// e.g. (10,50) and (4,20) give (4,20,10,50).
    /// </summary>
    public static PdfRect FromPoints(double ax, double ay, double bx, double by) =>
        new(System.Math.Min(ax, bx), System.Math.Min(ay, by), System.Math.Max(ax, bx), System.Math.Max(ay, by));

    public PdfRect Normalize() => FromPoints(X1, Y1, X2, Y2);
    public PdfRect Expand(double m) => new(X1 - m, Y1 - m, X2 + m, Y2 + m);
    public PdfRect Offset(double dx, double dy) => new(X1 + dx, Y1 + dy, X2 + dx, Y2 + dy);

    /// <summary>
    /// Comparisons are strict, so with margin 0 rectangles that only share an edge do not
    /// intersect; a positive margin grows this rectangle by that amount on every side before
    /// testing.
    /// </summary>
    public bool Intersects(PdfRect o, double margin = 0) =>
        X1 - margin < o.X2 && X2 + margin > o.X1 && Y1 - margin < o.Y2 && Y2 + margin > o.Y1;

    /// <summary>
    /// Unlike Intersects, the edges count as inside here.
    /// </summary>
    public bool Contains(double x, double y) => x >= X1 && x <= X2 && y >= Y1 && y <= Y2;

    public PdfRect Union(PdfRect o) =>
        new(System.Math.Min(X1, o.X1), System.Math.Min(Y1, o.Y1), System.Math.Max(X2, o.X2), System.Math.Max(Y2, o.Y2));

    public static PdfRect Union(IEnumerable<PdfRect> rects)
    {
        // Starting from null rather than default keeps the origin out of the result; an empty
        // sequence returns default, the zero rectangle at (0,0).
        PdfRect? acc = null;
        foreach (var r in rects) acc = acc is { } a ? a.Union(r) : r;
        return acc ?? default;
    }
}

/// <summary>Four PDF-space corners of a text-markup quad (QuadPoints order: TL, TR, BL, BR).</summary>
public sealed record Quad(double[] P)
{
    /// <summary>
    /// Corners are written in the TL, TR, BL, BR order, so top-left is (X1, Y2) and bottom-right is
    /// (X2, Y1).
    /// </summary>
    public static Quad FromRect(PdfRect r) => new(new[] { r.X1, r.Y2, r.X2, r.Y2, r.X1, r.Y1, r.X2, r.Y1 });

    /// <summary>
    /// Bounds takes the min and max over all four corners, so it holds for a quad of any corner
    /// order or tilt.
    /// </summary>
    public PdfRect Bounds => PdfRect.FromPoints(
        System.Math.Min(System.Math.Min(P[0], P[2]), System.Math.Min(P[4], P[6])),
        System.Math.Min(System.Math.Min(P[1], P[3]), System.Math.Min(P[5], P[7])),
        System.Math.Max(System.Math.Max(P[0], P[2]), System.Math.Max(P[4], P[6])),
        System.Math.Max(System.Math.Max(P[1], P[3]), System.Math.Max(P[5], P[7])));

    public Quad Offset(double dx, double dy)
    {
        // The array is copied because the record holds it by reference; editing P in place would
        // also move the original quad.
        var p = (double[])P.Clone();
        for (int i = 0; i < 8; i += 2) { p[i] += dx; p[i + 1] += dy; }
        return new(p);
    }
}

/// <summary>A stored overlay image (signature / custom stamp) as decoded BGRA.</summary>
public sealed record SignatureImage(int Width, int Height, byte[] Bgra)
{
    /// <summary>
    /// A zero height returns 1 instead of dividing by zero.
    /// </summary>
    public double Aspect => Height == 0 ? 1 : (double)Width / Height;
}

/// <summary>One user annotation (document-overlay model).</summary>
public sealed class Annot
{
    public string Id { get; set; } = Ids.New("a");
    public string PageId { get; set; } = "";
    public AnnotType Type { get; set; }
    public string? Author { get; set; }
    public string? Contents { get; set; }
    public Rgb Color { get; set; } = Rgb.Yellow;
    public double Opacity { get; set; } = 1;
    public System.DateTime Modified { get; set; } = System.DateTime.Now;

    public List<Quad> Quads { get; set; } = new();                 // Highlight / Underline / StrikeOut / Redact
    public PdfRect Rect { get; set; }
    public List<double[]> Paths { get; set; } = new();             // Ink / Line: x,y pairs per stroke
    public double Width { get; set; } = 2;                         // stroke width / border
    public int Rotation { get; set; }
    public Rgb? Fill { get; set; }                                 // fill (null = none)
    public double FontSize { get; set; } = 12;
    public string? OverlayText { get; set; }
    public double Border { get; set; }
    public bool Arrow { get; set; }                                // Line: arrowhead at end
    public SignatureImage? Image { get; set; }                     // Image / Signature pixels

    /// <summary>
    /// Markup types keep their geometry in Quads rather than Rect or Paths.
    /// </summary>
    public bool IsMarkup => Type is AnnotType.Highlight or AnnotType.Underline or AnnotType.StrikeOut or AnnotType.Redact;

    /// <summary>
    /// Markup with no quads and Ink or Line with no points both give the zero rectangle.
    /// </summary>
    public PdfRect Bounds => Type switch
    {
        AnnotType.Highlight or AnnotType.Underline or AnnotType.StrikeOut or AnnotType.Redact
            => PdfRect.Union(Quads.Select(q => q.Bounds)),
        AnnotType.Ink or AnnotType.Line => PdfRectFromPaths(),
        _ => Rect.Normalize()
    };

    PdfRect PdfRectFromPaths()
    {
        // Each stroke is a flat x,y array, so even indices are x and odd ones are y, pooled over
        // every stroke.
        var xs = Paths.SelectMany(p => p.Where((_, i) => i % 2 == 0)).ToList();
        var ys = Paths.SelectMany(p => p.Where((_, i) => i % 2 == 1)).ToList();
        if (xs.Count == 0) return default;
        // Half the stroke plus one point of slack, plus the arrowhead for a Line with Arrow set:
        // Width 2 gives 1 + 1 + max(7, 9) = 11, or 2 without the arrow.
        double pad = Width / 2 + 1 + (Type == AnnotType.Line && Arrow ? ArrowSize(Width) : 0);
        return new(xs.Min() - pad, ys.Min() - pad, xs.Max() + pad, ys.Max() + pad);
    }

    /// <summary>Arrowhead length for a Line annotation.</summary>
    public static double ArrowSize(double width) => System.Math.Max(7, width * 4.5);

    /// <summary>
    /// A borderless Rect whose fill is white in every channel, within 0.001, counts as whiteout.
    /// </summary>
    public bool IsWhiteout => Type == AnnotType.Rect && Width == 0 && Fill is { } f && f.R >= 0.999 && f.G >= 0.999 && f.B >= 0.999;

    /// <summary>Moves geometry by (dx, dy) PDF points.</summary>
    public void Translate(double dx, double dy)
    {
        // All three geometry stores are shifted whatever the Type, so the unused ones stay
        // consistent too.
        Quads = Quads.Select(q => q.Offset(dx, dy)).ToList();
        Rect = Rect.Offset(dx, dy);
        Paths = Paths.Select(p => p.Select((v, i) => i % 2 == 0 ? v + dx : v + dy).ToArray()).ToList();
    }

    public Annot Clone()
    {
        // MemberwiseClone is shallow and keeps the same Id; Quads and Paths are rebuilt with
        // copied arrays so the two annotations do not share point data, while Image stays shared.
        var c = (Annot)MemberwiseClone();
        c.Quads = Quads.Select(q => new Quad((double[])q.P.Clone())).ToList();
        c.Paths = Paths.Select(p => (double[])p.Clone()).ToList();
        return c;
    }
}

/// <summary>An entry in the page order — either an original page (Index) or an inserted/blank page.</summary>
public sealed class PageEntry
{
    public string Id { get; set; } = Ids.New("p");
    public string Src { get; set; } = "";                          // "" = original document
    public int Index { get; set; }                                 // original page index when Src==""
    public int Rotation { get; set; }                              // user rotation

    /// <summary>
    /// A shallow copy is enough since every field is a string or int, and the Id is kept.
    /// </summary>
    public PageEntry Clone() => (PageEntry)MemberwiseClone();
}

public static class Ids
{
    static long _n;
    /// <summary>
    /// The id joins the prefix, the UTC tick count and a process-wide counter bumped atomically, so
    /// two ids made in the same tick still differ.
    /// </summary>
    public static string New(string prefix) => $"{prefix}_{System.DateTime.UtcNow.Ticks:x}_{System.Threading.Interlocked.Increment(ref _n):x}";
}

public static class JsonUtil
{
    public static readonly System.Text.Json.JsonSerializerOptions Options =
        new() { WriteIndented = true };
}

public sealed record PatternDef(string Id, string Label, System.Text.RegularExpressions.Regex Regex,
                                System.Func<string, bool>? Validate = null);
