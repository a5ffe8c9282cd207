/*
 * Turns named stroke outlines, drawn in a fixed 24-unit square, into scalable WPF elements.
 * Outlines live as path-markup strings in a static table, partly assembled by two helpers that
 * emit circle and rectangle segments. Get looks up a name, parses the markup into Path shapes on a
 * 24×24 Canvas and wraps that in a Viewbox of the requested size. Each call builds new elements,
 * so a returned icon can sit in one parent only.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Shapes;
using PdfStudio.App.Services;

namespace PdfStudio.App.Controls;

/// <summary>Hand-drawn icons (24×24 viewbox, round caps). Without an explicit brush the returned element inherits the
/// surrounding control's Foreground so the same icon works on a button, a header, or as an accent glyph.</summary>
public static class Icons
{
    /// <summary>
    /// Emits a full circle as two relative half-arcs starting at the leftmost point, since one arc
    /// whose start equals its end draws nothing. Circle(12, 12, 3) yields "M9,12 a3,3 0 1,0 6,0
    /// a3,3 0 1,0 -6,0 ". Invariant formatting keeps '.' as the decimal separator under any
    /// culture, which Geometry.Parse needs for values like 8.5. The trailing space lets results be
    /// concatenated with other markup.
    /// </summary>
    private static string Circle(double cx, double cy, double r) =>
        FormattableString.Invariant($"M{cx - r},{cy} a{r},{r} 0 1,0 {2 * r},0 a{r},{r} 0 1,0 {-2 * r},0 ");
    /// <summary>
    /// Emits a closed rectangle from its top-left corner with relative moves: Rect(3, 5, 18, 14)
    /// yields "M3,5 h18 v14 h-18 Z ". It uses the same invariant formatting and trailing space as
    /// Circle.
    /// </summary>
    private static string Rect(double x, double y, double w, double h) =>
        FormattableString.Invariant($"M{x},{y} h{w} v{h} h{-w} Z ");

    /// <summary>
    /// Maps an icon name, matched case-sensitively by the default comparer, to stroke markup and
    /// optional fill markup. A non-null fill is drawn as a solid shape in the same brush, as in
    /// redact or whiteout, where a filled bar sits between lines. A repeated key here replaces the
    /// earlier entry because the initializer uses the indexer. Coordinates assume the 24×24 canvas
    /// that Get creates, so new entries should stay within 0 to 24.
    /// </summary>
    private static readonly Dictionary<string, (string Stroke, string? Fill)> Data = new()
    {
        // Files & commands
        ["open"] = ("M3,7 a2,2 0 0 1 2,-2 h4 l2,2 h8 a2,2 0 0 1 2,2 v1 M3,7 v11 a2,2 0 0 0 2,2 h12.5 a2,2 0 0 0 1.9,-1.4 L22,12 H7.5 a2,2 0 0 0 -1.9,1.4 L3,20", null),
        ["save"] = ("M5,3 h11 l5,5 v11 a2,2 0 0 1 -2,2 H5 a2,2 0 0 1 -2,-2 V5 a2,2 0 0 1 2,-2 Z M7,3 v5 h8 V3 M7,21 v-7 h10 v7", null),
        ["print"] = ("M6,9 V3 h12 v6 " + Rect(3, 9, 18, 8) + "M6,14 h12 v7 H6 Z", null),
        ["undo"] = ("M9,14 L4,9 l5,-5 M4,9 h11 a5,5 0 0 1 0,10 h-3", null),
        ["redo"] = ("M15,14 l5,-5 l-5,-5 M20,9 H9 a5,5 0 0 0 0,10 h3", null),
        ["settings"] = (Circle(12, 12, 3) + "M12,2 v3 M12,19 v3 M4.9,4.9 l2.1,2.1 M17,17 l2.1,2.1 M2,12 h3 M19,12 h3 M4.9,19.1 l2.1,-2.1 M17,7 l2.1,-2.1", null),
        ["more"] = (Circle(12, 5, 1) + Circle(12, 12, 1) + Circle(12, 19, 1), null),
        ["close"] = ("M18,6 L6,18 M6,6 l12,12", null),
        ["plus"] = ("M12,5 v14 M5,12 h14", null),
        ["minus"] = ("M5,12 h14", null),

        // Tools
        ["cursor"] = ("M5,3 l14,8 l-6,1.5 L10,19 Z", null),
        ["textCursor"] = ("M9,4 h6 M9,20 h6 M12,4 v16", null),
        ["hand"] = ("M18,11 V6 a2,2 0 0 0 -4,0 v5 M14,10 V4 a2,2 0 0 0 -4,0 v6 M10,10.5 V6 a2,2 0 0 0 -4,0 v8 M18,8 a2,2 0 1 1 4,0 v6 a8,8 0 0 1 -8,8 h-2 c-2.8,0 -4.5,-0.9 -6,-2.4 l-3.6,-3.6 a2,2 0 0 1 2.8,-2.8 L7,15", null),
        ["highlight"] = ("M9,11 l-6,6 v3 h9 l3,-3 M22,12 l-4.6,4.6 a2,2 0 0 1 -2.8,0 l-5.2,-5.2 a2,2 0 0 1 0,-2.8 L14,4", null),
        ["underline"] = ("M6,4 v6 a6,6 0 0 0 12,0 V4 M4,21 h16", null),
        ["strikeout"] = ("M16,4 H9 a3,3 0 0 0 -2.8,4 M14,12 a4,4 0 0 1 0,8 H6 M4,12 h16", null),
        ["note"] = ("M21,15 a2,2 0 0 1 -2,2 H7 l-4,4 V5 a2,2 0 0 1 2,-2 h14 a2,2 0 0 1 2,2 Z M8,8 h8 M8,12 h5", null),
        ["text"] = ("M4,7 V4 h16 v3 M9,20 h6 M12,4 v16", null),
        ["pen"] = ("M12,20 h9 M16.5,3.5 a2.1,2.1 0 0 1 3,3 L7,19 l-4,1 l1,-4 Z", null),
        ["rect"] = (Rect(3, 5, 18, 14), null),
        ["redact"] = ("M3,4 h18 M3,20 h12", Rect(3, 8, 18, 8)),
        ["redactText"] = ("M4,6 h16 M4,18 h9", Rect(4, 10, 16, 4)),
        ["search"] = (Circle(11, 11, 7) + "M21,21 l-4.3,-4.3", null),
        ["searchRedact"] = (Circle(10, 10, 6) + "M20,20 l-5.5,-5.5", Rect(7, 8.5, 6, 3)),
        ["shield"] = ("M12,22 s8,-4 8,-10 V5 l-8,-3 l-8,3 v7 c0,6 8,10 8,10 Z M9,12 l2,2 l4,-4", null),
        ["eraser"] = ("M7,21 l-4.3,-4.3 a1,1 0 0 1 0,-1.4 l10,-10 a1,1 0 0 1 1.4,0 l5.6,5.6 a1,1 0 0 1 0,1.4 L13,19 M22,21 H7 M5,11 l9,9", null),

        // Page actions
        ["rotateLeft"] = ("M3,2 v6 h6 M3,13 a9,9 0 1 0 3,-7.7 L3,8", null),
        ["rotateRight"] = ("M21,2 v6 h-6 M21,13 a9,9 0 1 1 -3,-7.7 L21,8", null),
        ["trash"] = ("M3,6 h18 M8,6 V4 h8 v2 M19,6 l-1,14 H6 L5,6 M10,11 v6 M14,11 v6", null),
        ["insert"] = ("M14,3 H6 a2,2 0 0 0 -2,2 v14 a2,2 0 0 0 2,2 h12 a2,2 0 0 0 2,-2 V9 Z M14,3 v6 h6 M12,12 v6 M9,15 h6", null),
        ["blankPage"] = ("M14,3 H6 a2,2 0 0 0 -2,2 v14 a2,2 0 0 0 2,2 h12 a2,2 0 0 0 2,-2 V9 Z M14,3 v6 h6", null),
        ["extract"] = ("M14,3 H6 a2,2 0 0 0 -2,2 v14 a2,2 0 0 0 2,2 h6 M14,3 v6 h6 v4 M16,19 h6 M19,16 l3,3 l-3,3", null),
        ["split"] = ("M8,3 H5 a2,2 0 0 0 -2,2 v14 a2,2 0 0 0 2,2 h3 M16,3 h3 a2,2 0 0 1 2,2 v14 a2,2 0 0 1 -2,2 h-3 M12,2 v3 M12,8 v3 M12,14 v3 M12,20 v2", null),
        ["up"] = ("M18,15 l-6,-6 l-6,6", null),
        ["down"] = ("M6,9 l6,6 l6,-6", null),
        ["left"] = ("M15,18 l-6,-6 l6,-6", null),
        ["right"] = ("M9,18 l6,-6 l-6,-6", null),
        ["fitWidth"] = ("M3,12 h18 M7,8 l-4,4 l4,4 M17,8 l4,4 l-4,4", null),
        ["fitPage"] = (Rect(5, 3, 14, 18) + "M9,8 h6 M9,12 h6 M9,16 h4", null),

        // Markup
        ["arrow"] = ("M5,19 L19,5 M10,5 h9 v9", null),
        ["line"] = ("M5,19 L19,5", null),
        ["ellipse"] = (Circle(12, 12, 8.5), null),
        ["whiteout"] = ("M4,15 h16 M4,19 h10", Rect(4, 5, 16, 7)),
        ["shapes"] = (Rect(3, 3, 10, 10) + Circle(16, 16, 5), null),

        // UI chrome
        ["moon"] = ("M21,12.8 A9,9 0 1 1 11.2,3 a7,7 0 0 0 9.8,9.8 Z", null),
        ["sun"] = (Circle(12, 12, 4) + "M12,2 v2 M12,20 v2 M4.9,4.9 l1.4,1.4 M17.7,17.7 l1.4,1.4 M2,12 h2 M20,12 h2 M4.9,19.1 l1.4,-1.4 M17.7,6.3 l1.4,-1.4", null),
        ["fullscreen"] = ("M8,3 H3 v5 M16,3 h5 v5 M8,21 H3 v-5 M16,21 h5 v-5", null),
        ["twoPages"] = (Rect(2, 4, 9, 16) + Rect(13, 4, 9, 16), null),
        ["onePage"] = (Rect(6, 3, 12, 18), null),
        ["scroll"] = (Rect(6, 2, 12, 9) + Rect(6, 13, 12, 9), null),
        ["mail"] = (Rect(3, 5, 18, 14) + "M3,7 l9,6 l9,-6", null),
        ["update"] = ("M21,12 a9,9 0 1 1 -2.6,-6.4 M21,4 v5 h-5", null),
        ["bug"] = (Rect(8, 7, 8, 13) + "M9,7 a3,3 0 0 1 6,0 M4,11 h4 M16,11 h4 M4,17 h4 M16,17 h4 M12,10 v10", null),
        ["bookmark"] = ("M19,21 l-7,-5 l-7,5 V5 a2,2 0 0 1 2,-2 h10 a2,2 0 0 1 2,2 Z", null),
        ["signature"] = ("M3,17 c3,-6 5,-12 7,-12 c2,0 -3,12 0,12 c2,0 3,-4 5,-4 c1.5,0 1,3 2.5,3 c1,0 2,-1 3.5,-1 M3,21 h18", null),
        ["compress"] = ("M4,14 h6 v6 M20,10 h-6 V4 M14,10 l7,-7 M3,21 l7,-7", null),
        ["export"] = ("M14,3 H6 a2,2 0 0 0 -2,2 v14 a2,2 0 0 0 2,2 h6 M14,3 v6 h6 v3 M15,18 h7 M19,15 l3,3 l-3,3", null),
        ["scan"] = ("M3,7 V5 a2,2 0 0 1 2,-2 h2 M17,3 h2 a2,2 0 0 1 2,2 v2 M21,17 v2 a2,2 0 0 1 -2,2 h-2 M7,21 H5 a2,2 0 0 1 -2,-2 v-2 M3,12 h18", null),
        ["sidebar"] = (Rect(3, 4, 18, 16) + "M9,4 v16", null),

        // File types
        ["filePdf"] = ("M14,3 H6 a2,2 0 0 0 -2,2 v14 a2,2 0 0 0 2,2 h12 a2,2 0 0 0 2,-2 V9 Z M14,3 v6 h6 M8,16 v-5 h2 a1.5,1.5 0 0 1 0,3 H8 M14,11 v5 h1 a2,2 0 0 0 0,-4 h-1", null),
        ["fileWord"] = ("M14,3 H6 a2,2 0 0 0 -2,2 v14 a2,2 0 0 0 2,2 h12 a2,2 0 0 0 2,-2 V9 Z M14,3 v6 h6 M8,12 l1.5,6 l2.5,-5 l2.5,5 l1.5,-6", null),
        ["combine"] = (Rect(3, 3, 8, 10) + Rect(13, 3, 8, 10) + "M7,13 v3 a2,2 0 0 0 2,2 h6 a2,2 0 0 0 2,-2 v-3 M12,18 v3", null),
        ["batch"] = ("M8,3 h9 a2,2 0 0 1 2,2 v11 M5,7 h9 a2,2 0 0 1 2,2 v10 a2,2 0 0 1 -2,2 H5 a2,2 0 0 1 -2,-2 V9 a2,2 0 0 1 2,-2 Z M7,14 l2,2 l4,-4", null),

        // Misc
        ["info"] = (Circle(12, 12, 9) + "M12,11 v6 M12,7.5 v0.5", null),
        ["check"] = ("M5,12 l5,5 L20,7", null),
        ["alert"] = ("M10.3,3.9 L1.8,18 a2,2 0 0 0 1.7,3 h17 a2,2 0 0 0 1.7,-3 L13.7,3.9 a2,2 0 0 0 -3.4,0 Z M12,9 v4 M12,17 h0.01", null),
        ["star"] = ("M12,3 l2.8,5.7 l6.2,0.9 l-4.5,4.4 l1,6.2 L12,17.3 l-5.5,2.9 l1,-6.2 L3,9.6 l6.2,-0.9 Z", null),
        ["folder"] = ("M3,7 a2,2 0 0 1 2,-2 h4 l2,2 h8 a2,2 0 0 1 2,2 v8 a2,2 0 0 1 -2,2 H5 a2,2 0 0 1 -2,-2 Z", null),
        ["copy"] = (Rect(9, 9, 12, 12) + "M5,15 H4 a1,1 0 0 1 -1,-1 V4 a1,1 0 0 1 1,-1 h10 a1,1 0 0 1 1,1 v1", null),
        ["image"] = (Rect(3, 3, 18, 18) + Circle(9, 9, 2) + "M21,15 l-5,-5 L5,21", null),
    };

    /// <summary>
    /// Unknown names fall back to the blankPage outline instead of throwing. Markup is parsed on
    /// every call, so an invalid entry makes Geometry.Parse throw whenever that icon is requested.
    /// </summary>
    public static FrameworkElement Get(string name, double size = 18, Brush? brush = null)
    {
        var (stroke, fill) = Data.TryGetValue(name, out var d) ? d : Data["blankPage"];
        // The Viewbox scales this fixed canvas to size, so coordinates and stroke width scale
        // together. At size 18 the factor is 0.75 and the 1.8 stroke renders about 1.35 units
        // wide.
        var canvas = new Canvas { Width = 24, Height = 24 };
        var path = new Path { Data = Geometry.Parse(stroke), StrokeThickness = 1.8, StrokeLineJoin = PenLineJoin.Round, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round };
        // Without a brush, the stroke binds to Foreground of the nearest ancestor Control once the
        // element is in the visual tree, and follows later changes to it. Outside any Control the
        // binding has no source and the stroke stays unset.
        if (brush is not null) path.Stroke = brush; else path.SetBinding(Shape.StrokeProperty, new System.Windows.Data.Binding("Foreground") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.FindAncestor, typeof(Control), 1) });
        canvas.Children.Add(path);
        // The fill path is added after the stroke path, so it draws on top, and it has no stroke
        // of its own.
        if (fill is not null)
        {
            var f = new Path { Data = Geometry.Parse(fill) };
            // Uses the same brush or Foreground binding as the stroke, so outline and solid parts
            // match.
            if (brush is not null) f.Fill = brush; else f.SetBinding(Shape.FillProperty, new System.Windows.Data.Binding("Foreground") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.FindAncestor, typeof(Control), 1) });
            canvas.Children.Add(f);
        }
        // Viewbox stretches uniformly by default, so the square canvas fills the square size
        // exactly.
        return new Viewbox { Width = size, Height = size, Child = canvas };
    }
}
