/*
 * Holds one page's raster image and four canvases stacked in the same grid cell, and converts
 * between PDF points and on-screen pixels. ToView applies the display matrix and then multiplies
 * by K. ToPdf divides by K and then applies the inverse matrix. SetGeometry reapplies the current
 * K so the element's size always follows the geometry.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PdfStudio.Core;
using PdfStudio.Core.Pdfium;

namespace PdfStudio.App.Controls;

/// <summary>One page: raster image, annotation layer, selection layer, overlay. Coordinates of
/// annotations are in PDF points; all conversions go through the page's display matrices.</summary>
public sealed class PageView : Grid
{
    public readonly Image Image = new() { Stretch = Stretch.Fill, SnapsToDevicePixels = false };
    public readonly Canvas AnnotLayer = new();
    public readonly Canvas SelectionLayer = new();
    public readonly Canvas FieldLayer = new();
    public readonly Canvas Overlay = new();
    public PageEntry Entry { get; }
    public PageGeometry Geometry { get; private set; } = null!;
    public double K { get; private set; } = 1;
    public double RenderedK { get; set; }
    public int RenderVersion { get; set; } = -1;

    public PageView(PageEntry entry, PageGeometry geometry)
    {
        Entry = entry;
        SetGeometry(geometry);
        Margin = new Thickness(0, 0, 0, 14);
        Background = Brushes.White;
        // Layers stack in this order; the overlay (popovers, previews) stays on top.
        foreach (var layer in new UIElement[] { Image, AnnotLayer, SelectionLayer, FieldLayer, Overlay }) Children.Add(layer);
    }

    public void SetScale(double k)
    {
        K = k;
        // Floor keeps the size in whole pixels, e.g. width 595 at k 1.5 gives 892.5, which becomes
        // 892.
        Width = Math.Floor(Geometry.Width * k);
        Height = Math.Floor(Geometry.Height * k);
    }

    public void SetGeometry(PageGeometry g)
    {
        Geometry = g;
        // The constructor reaches this before any SetScale call, so the first size uses the
        // default K of 1.
        SetScale(K);
    }

    public Point ToView(double x, double y)
    {
        var (dx, dy) = Geometry.ToDisplay.Apply(x, y);
        return new Point(dx * K, dy * K);
    }

    /// <summary>
    /// Undoes ToView in reverse order: first the scale, then the matrix.
    /// </summary>
    public (double x, double y) ToPdf(Point p) => Geometry.FromDisplay.Apply(p.X / K, p.Y / K);

    public Rect ToViewRect(PdfRect r)
    {
        var a = ToView(r.X1, r.Y1); var b = ToView(r.X2, r.Y2);
        // Rect(Point, Point) normalizes the two corners, so a rotation that swaps corners still
        // gives a positive width and height.
        return new Rect(a, b);
    }

    public PdfRect ToPdfRect(Rect r)
    {
        var (x1, y1) = ToPdf(r.TopLeft);
        var (x2, y2) = ToPdf(r.BottomRight);
        return PdfRect.FromPoints(x1, y1, x2, y2);
    }

    public Quad ViewRectToQuad(Rect r)
    {
        var (x1, y1) = ToPdf(r.TopLeft);
        var (x2, y2) = ToPdf(r.TopRight);
        var (x3, y3) = ToPdf(r.BottomLeft);
        var (x4, y4) = ToPdf(r.BottomRight);
        // Corner order is top-left, top-right, bottom-left, bottom-right, each converted to PDF
        // points.
        return new Quad(new[] { x1, y1, x2, y2, x3, y3, x4, y4 });
    }

    public PointCollection QuadPoints(Quad q)
    {
        var p = q.P;
        // Because of ViewRectToQuad's order, the fourth corner is placed before the third so the
        // polygon traces the outline instead of crossing itself.
        var pts = new PointCollection
        {
            ToView(p[0], p[1]),
            ToView(p[2], p[3]),
            ToView(p[6], p[7]),
            ToView(p[4], p[5]),
        };
        return pts;
    }
}
