/*
 * Stores mutable settings used when creating annotations: a color for each listed tool, stroke
 * widths, font size, redaction fill and label, page darkening, stamp text, color and date, and a
 * signature image.
 */
using PdfStudio.Core;

namespace PdfStudio.App.Controls;

/// <summary>Per-tool defaults. Last-used values live here and apply to the next annotation.</summary>
public sealed class ToolOptions
{
    /// <summary>
    /// Tools missing from this list have no entry, so the indexer throws for them.
    /// </summary>
    public Dictionary<Tool, Rgb> Colors { get; } = new()
    {
        [Tool.Highlight] = Rgb.Yellow,
        [Tool.Underline] = new Rgb(0.1, 0.45, 0.95),
        [Tool.StrikeOut] = Rgb.Red,
        [Tool.Note] = new Rgb(1.0, 0.82, 0.25),
        [Tool.FreeText] = new Rgb(0.1, 0.1, 0.12),
        [Tool.Ink] = new Rgb(0.12, 0.35, 0.9),
        [Tool.Rect] = Rgb.Red, [Tool.Line] = Rgb.Red, [Tool.Arrow] = Rgb.Red, [Tool.Ellipse] = Rgb.Red,
    };
    public double InkWidth { get; set; } = 2;
    public double RectWidth { get; set; } = 2;
    public double FontSize { get; set; } = 12;
    public Rgb? RedactFill { get; set; }
    public string? RedactLabel { get; set; }
    public bool RedactPreview { get; set; } = true;
    public bool DarkPages { get; set; }
    /// <summary>
    /// Uses the first preset's title, so Presets must be non-empty when this is constructed.
    /// </summary>
    public string StampText { get; set; } = Stamps.Presets[0].Title;
    public Rgb StampColor { get; set; } = new(0.08, 0.55, 0.25);
    public bool StampAddDate { get; set; } = true;
    public SignatureImage? Signature { get; set; }
}
