namespace PdfStudio.Core.Writing;

/// <summary>Everything needed to write a new file.</summary>
public sealed class ExportInput
{
    /// <summary>Source bytes keyed by file identity, so pages can reference any opened file.</summary>
    public required IReadOnlyDictionary<string, byte[]> Sources { get; init; }

    /// <summary>The file property panels (link, attachments) read as the current document.</summary>
    public required string Primary { get; init; }

    public required IReadOnlyList<PageEntry> Pages { get; init; }
    public required IReadOnlyList<Annot> Annots { get; init; }
    public Decorations? Decorations { get; init; }

    /// <summary>New values keyed by field name; a missing key writes the field's existing value.</summary>
    public IReadOnlyDictionary<string, string>? FieldValues { get; init; }

    /// <summary>Also leave redact annotations in the output.</summary>
    public bool IncludeRedactMarks { get; init; } = true;

    /// <summary>The output's name (or its source file's), for "Author - File" titles.</summary>
    public string FileName { get; init; } = "";
}

/// <summary>One rasterized page to write as an image.</summary>
public sealed class RasterPage
{
    /// <summary>
    /// Four bytes per pixel in B, G, R, A order, so the length should be PixelWidth * PixelHeight *
    /// 4; for example, a 100 x 50 page needs 20000 bytes.
    /// </summary>
    public required byte[] Bgra { get; init; }
    public int Index { get; init; }
    public int PixelWidth { get; init; }
    public int PixelHeight { get; init; }
    /// <summary>
    /// Width and Height are in points, while PixelWidth and PixelHeight are in pixels, so their
    /// ratio sets the image resolution. For example, 1700 pixels across 612 points is 1700 / 612 *
    /// 72 = 200 dpi.
    /// </summary>
    public double Width { get; init; }
    public double Height { get; init; }

    /// <summary>Invisible, selectable lines drawn over the image (OCR or embedded text).</summary>
    public List<InvisibleText> Text { get; init; } = new();

    /// <summary>Opaque plates to paint over scanned page marks; coordinates are bottom-left origin.</summary>
    public List<RedactionLabel> Labels { get; init; } = new();
}

/// <summary>Ways to scrub a PDF.</summary>
public sealed class SanitizeOptions
{
    /// <summary>
    /// Bookmarks is the only option off by default, so a default instance keeps the outline and
    /// strips metadata, scripts and attachments.
    /// </summary>
    public bool Metadata { get; init; } = true;
    public bool JavaScript { get; init; } = true;
    public bool Bookmarks { get; init; }
    public bool Attachments { get; init; } = true;
}

/// <summary>One run of invisible text laid over a page image.</summary>
/// <param name="Text">What the scan shows there.</param>
/// <param name="X">Left edge, points, with a bottom-left origin like PDF.</param>
/// <param name="Y">Baseline, points above the page's bottom edge.</param>
/// <param name="Size">Font size in points.</param>
/// <param name="Width">Width the text spans when rendered, so clicking and selecting it hits the glyphs a reader sees.</param>
/// <param name="Angle">Rotation in degrees, counter-clockwise.</param>
public sealed record InvisibleText(string Text, double X, double Y, double Size, double Width, double Angle);

/// <summary>One opaque plate to paint over scanned page marks.</summary>
/// <param name="Text">What to print on the plate, when it's big enough to read.</param>
/// <param name="X">Left edge, points, bottom-left origin.</param>
/// <param name="Y">Bottom edge, points, bottom-left origin.</param>
/// <param name="Width">Points.</param>
/// <param name="Height">Points.</param>
/// <param name="Color">Which colour to print Text in.</param>
public sealed record RedactionLabel(string Text, double X, double Y, double Width, double Height, Rgb Color);
