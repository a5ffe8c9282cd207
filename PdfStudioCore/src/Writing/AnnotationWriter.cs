/*
 * Turns annotation models into PDF annotation dictionaries, each with its own normal appearance
 * form, and registers them in the document. Write picks a builder by annotation kind. Each builder
 * draws with a ContentBuilder between Save and Restore and wraps the drawing in a form via
 * Pdf.Form, passing resources such as the GS0 graphics state, fonts or an image. It then fills the
 * shared keys through Base, adds keys for its own kind, attaches the form with SetAp and returns
 * the reference from Pdf.Register. Unhandled kinds, signatures without pixels and lines with fewer
 * than two points yield null.
 */
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;

namespace PdfStudio.Core.Writing;

public static class AnnotationWriter
{
    /// <summary>
    /// The four text-markup kinds share one builder and differ only by the subtype name. Any kind
    /// without an arm returns null, so callers must allow a missing reference.
    /// </summary>
    public static PdfReference? Write(PdfDocument doc, PdfPage page, Annot a) => a.Type switch
    {
        AnnotType.Highlight => Markup(doc, page, a, "Highlight"),
        AnnotType.Underline => Markup(doc, page, a, "Underline"),
        AnnotType.StrikeOut => Markup(doc, page, a, "StrikeOut"),
        AnnotType.Redact => Markup(doc, page, a, "Redact"),
        AnnotType.Note => Note(doc, page, a),
        AnnotType.FreeText => FreeText(doc, page, a),
        AnnotType.Ink => Ink(doc, page, a),
        AnnotType.Rect => Square(doc, page, a),
        AnnotType.Stamp => Stamp(doc, page, a),
        AnnotType.Signature => Signature(doc, page, a),
        AnnotType.Line => Line(doc, page, a),
        AnnotType.Ellipse => Ellipse(doc, page, a),
        _ => null
    };

    /// <summary>
    /// Builds the keys shared by every kind. The rect is passed in separately because callers use
    /// different rectangles: grown bounds, raw bounds or the normalized rect. /P is set only when
    /// the page has an indirect reference, and /T and /Contents are left out when null or empty.
    /// </summary>
    private static PdfDictionary Base(PdfDocument doc, PdfPage page, Annot a, string subtype, PdfRect rect)
    {
        var d = Pdf.Dict(doc, ("Type", Pdf.Name("Annot")), ("Subtype", Pdf.Name(subtype)),
            ("Rect", Pdf.Rect(doc, rect)), ("NM", Pdf.Text(a.Id)), ("M", Pdf.Date(a.Modified)),
            ("F", new PdfInteger(4) /* print */));
        if (page.Reference is not null) d.Elements["/P"] = page.Reference;
        if (!string.IsNullOrEmpty(a.Author)) d.Elements["/T"] = Pdf.Text(a.Author);
        if (!string.IsNullOrEmpty(a.Contents)) d.Elements["/Contents"] = Pdf.Text(a.Contents!);
        return d;
    }

    // Appearance-stream graphics state: constant opacity plus multiply blend for highlights.
    private static PdfDictionary ExtGState(PdfDocument doc, double opacity, bool multiply)
    {
        // The same opacity is used for both stroking (CA) and non-stroking (ca) operations, so
        // fills and strokes fade alike.
        var gs = Pdf.Dict(doc, ("Type", Pdf.Name("ExtGState")), ("CA", new PdfReal(opacity)),
            ("ca", new PdfReal(opacity)));
        if (multiply) gs.Elements["/BM"] = Pdf.Name("Multiply");
        // Returns a resources dictionary rather than the state itself, so that "GS0" in a content
        // stream resolves. Stamp and Signature add their font or image entries to this same
        // dictionary.
        return Pdf.Dict(doc, ("ExtGState", Pdf.Dict(doc, ("GS0", gs))));
    }

    /// <summary>
    /// Only a normal (/N) appearance is written; no rollover or down states exist.
    /// </summary>
    private static void SetAp(PdfDocument doc, PdfDictionary annot, PdfReference ap) =>
        annot.Elements["/AP"] = Pdf.Dict(doc, ("N", ap));

    private static void QuadPath(ContentBuilder cb, Quad q)
    {
        var p = q.P;
        // The eight numbers are four corners. They are visited in the order 1, 2, 4, 3, which
        // traces the outline because corners 3 and 4 form the edge opposite 1 and 2. The underline
        // code below treats 3→4 as the baseline and 3→1 as the up direction.
        cb.MoveTo(p[0], p[1]).LineTo(p[2], p[3]).LineTo(p[6], p[7]).LineTo(p[4], p[5]).Close();
    }

    private static PdfReference Markup(PdfDocument doc, PdfPage page, Annot a, string subtype)
    {
        // The grown bounds serve as both the form BBox and the /Rect, so the appearance is drawn
        // in page coordinates.
        var rect = a.Bounds.Expand(1);
        // GS0 must be selected before drawing so that the opacity built at the end applies to
        // every quad.
        var cb = new ContentBuilder().Save().Gs("GS0");
        if (subtype == "Highlight")
        {
            cb.Fill(a.Color);
            foreach (var q in a.Quads) { QuadPath(cb, q); cb.FillPath(); }
        }
        else if (subtype == "Redact")
        {
            cb.Stroke(new Rgb(0.86, 0.1, 0.1)).LineWidth(1.0);
            foreach (var q in a.Quads) { QuadPath(cb, q); cb.StrokePath(); }
        }
        else // Underline / StrikeOut drawn as line(s) through/under the quads
        {
            cb.Stroke(a.Color);
            foreach (var q in a.Quads)
            {
                var p = q.P;
                // up-axis direction (left edge) and height
                var w = Math.Sqrt(Math.Pow(p[0] - p[4], 2) + Math.Pow(p[1] - p[5], 2));
                var up = subtype == "Underline" ? 0.08 : 0.42; // fraction of height along the up-axis
                var ux = w > 0 ? (p[0] - p[4]) / w : 0;
                var uy = w > 0 ? (p[1] - p[5]) / w : 1;
                var h = w * up;
                cb.LineWidth(Math.Max(0.6, w * 0.07))
                  .MoveTo(p[4] + ux * h, p[5] + uy * h).LineTo(p[6] + ux * h, p[7] + uy * h).StrokePath();
            }
        }
        cb.Restore();
        // Multiply blending lets highlighted text show through the colour. The other markup kinds
        // only get constant opacity.
        var ap = Pdf.Form(doc, rect, cb, ExtGState(doc, a.Opacity, multiply: subtype == "Highlight"));
        var d = Base(doc, page, a, subtype, rect);
        // Each quad's eight numbers are flattened in their stored order.
        d.Elements["/QuadPoints"] = Pdf.Arr(doc, a.Quads.SelectMany(q => q.P).ToArray());
        // Redaction uses fixed red for the outline (/C) and the overlay outline (/OC). /IC is the
        // fill, black when none is set. The overlay text keys are written only for non-blank text.
        if (subtype == "Redact")
        {
            d.Elements["/C"] = Pdf.Color(doc, new Rgb(0.86, 0.1, 0.1));
            var fill = a.Fill ?? Rgb.Black;
            d.Elements["/IC"] = Pdf.Color(doc, fill);
            d.Elements["/OC"] = Pdf.Color(doc, new Rgb(0.86, 0.1, 0.1));
            if (!string.IsNullOrWhiteSpace(a.OverlayText))
            {
                var tc = Redaction.TextColorFor(fill);
                d.Elements["/OverlayText"] = Pdf.Text(a.OverlayText!);
                // A font size of 0 in /DA means auto-size in PDF. The text colour is chosen from
                // the fill, and /Q 1 centres the text.
                d.Elements["/DA"] = new PdfString($"/Helv 0 Tf {ContentBuilder.N(tc.R)} {ContentBuilder.N(tc.G)} {ContentBuilder.N(tc.B)} rg");
                d.Elements["/Q"] = new PdfInteger(1);
            }
        }
        else
        {
            // Non-redact markup carries its own colour and /CA. Redactions get no /CA.
            d.Elements["/C"] = Pdf.Color(doc, a.Color);
            d.Elements["/CA"] = new PdfReal(a.Opacity);
        }
        SetAp(doc, d, ap);
        return Pdf.Register(doc, d);
    }

    private static void RoundedRect(ContentBuilder cb, double x, double y, double w, double h, double r)
    {
        // 0.5523 is the usual Bézier factor for a quarter circle. Each corner is a quarter arc of
        // radius r. If r is more than half of w or h, the straight runs reverse and the outline
        // crosses itself.
        var k = 0.5523 * r;
        cb.MoveTo(x + r, y).LineTo(x + w - r, y).CurveTo(x + w - r + k, y, x + w, y + r - k, x + w, y + r)
          .LineTo(x + w, y + h - r).CurveTo(x + w, y + h - r + k, x + w - r + k, y + h, x + w - r, y + h)
          .LineTo(x + r, y + h).CurveTo(x + r - k, y + h, x, y + h - r + k, x, y + h - r)
          .LineTo(x, y + r).CurveTo(x, y + r - k, x + r - k, y, x + r, y).Close();
    }

    private static PdfReference Note(PdfDocument doc, PdfPage page, Annot a)
    {
        // The form is drawn in local coordinates from 0 to w and 0 to h, while /Rect keeps the
        // normalized page position.
        var r = a.Rect.Normalize();
        double w = r.Width, h = r.Height;
        var c = a.Color;
        // The outline is the fill colour darkened to 60%. The bubble body spans 22%–98% of the
        // height, and the tail reaches down to y=1.
        var cb = new ContentBuilder().Save().Fill(c).Stroke(new Rgb(c.R * 0.6, c.G * 0.6, c.B * 0.6)).LineWidth(1.0);
        RoundedRect(cb, 1, h * 0.22, w - 2, h * 0.76, 3);
        // "B" fills and strokes the rounded body in one step. The tail after it is only filled, so
        // no outline is drawn where they meet.
        cb.Raw("B");
        // speech bubble tail
        cb.MoveTo(w * 0.25, h * 0.24).LineTo(w * 0.22, 1).LineTo(w * 0.48, h * 0.24).Close().FillPath();
        // lines icon
        cb.Stroke(new Rgb(0.25, 0.25, 0.25)).LineWidth(1.2)
          .MoveTo(w * 0.22, h * 0.74).LineTo(w * 0.78, h * 0.74)
          .MoveTo(w * 0.22, h * 0.56).LineTo(w * 0.78, h * 0.56)
          .MoveTo(w * 0.22, h * 0.38).LineTo(w * 0.6, h * 0.38).StrokePath();
        cb.Restore();
        var rect = new PdfRect(0, 0, w, h);
        var ap = Pdf.Form(doc, rect, cb);
        var d = Base(doc, page, a, "Text", r);
        d.Elements["/C"] = Pdf.Color(doc, c);
        d.Elements["/Name"] = Pdf.Name("Comment");
        d.Elements["/Open"] = new PdfBoolean(false);
        // Replaces Base's flags: 4|24 = 28 adds NoZoom (8) and NoRotate (16) to Print.
        d.Elements["/F"] = new PdfInteger(4 | 24); // Print | NoZoom | NoRotate
        SetAp(doc, d, ap);
        return Pdf.Register(doc, d);
    }

    // /Rotate matrix mapping content to an annotation rotated clockwise by rot degrees.
    private static double[] RotationMatrix(int rot) => rot switch
    {
        90 => new double[] { 0, 1, -1, 0, 0, 0 },
        180 => new double[] { -1, 0, 0, -1, 0, 0 },
        270 => new double[] { 0, -1, 1, 0, 0, 0 },
        _ => new double[] { 1, 0, 0, 1, 0, 0 }
    };

    // Free text callout: filled/bordered box with wrapped Helvetica text, per-annot /DA and /Rotate.
    private static PdfReference FreeText(PdfDocument doc, PdfPage page, Annot a)
    {
        var r = a.Rect.Normalize();
        int rot = a.Rotation;
        bool swap = rot is 90 or 270;
        // Layout happens in the unrotated box, and the rotation matrix turns it back. For example,
        // a 40×100 rect at 90° is laid out as w=100, h=40.
        double w = swap ? r.Height : r.Width, h = swap ? r.Width : r.Height; // unrotated box size
        double pad = 2.0 + a.Border;
        var lines = Helvetica.Wrap(Helvetica.Sanitize(a.Contents ?? ""), a.FontSize, Math.Max(4, w - pad * 2));
        // The first baseline sits one ascent below the padding. With FontSize 12, Border 1 and
        // h=40, pad=3 and asc=8.616, so y=28.384 and the next line falls at 14.
        double lead = a.FontSize * 1.2, asc = a.FontSize * 0.718;
        var cb = new ContentBuilder().Save();
        // The background is filled only when a fill colour is set. The border is inset by half its
        // width so the whole stroke stays inside the box.
        if (a.Fill is { } fillc) cb.Fill(fillc).Rect(0, 0, w, h).FillPath();
        if (a.Border > 0) cb.Stroke(a.Color).LineWidth(a.Border)
            .Rect(a.Border / 2, a.Border / 2, w - a.Border, h - a.Border).StrokePath();
        // "W n" clips to the box without painting, so wrapped lines past the bottom are cut off.
        cb.Rect(0, 0, w, h).Raw("W n"); // clip text to the box
        cb.Raw("BT").Fill(a.Color).Raw("/Helv " + ContentBuilder.N(a.FontSize) + " Tf");
        double y = h - pad - asc;
        foreach (var line in lines)
        {
            // Empty lines draw nothing but still advance y, which keeps blank lines as vertical
            // space.
            if (line.Length > 0) cb.Op("Tm", 1, 0, 0, 1, pad, y).ShowText(line);
            y -= lead;
        }
        cb.Raw("ET").Restore();
        // The resource name Helv must match "/Helv" in both the content and /DA.
        var fonts = Pdf.Dict(doc, ("Font", Pdf.Dict(doc, ("Helv", Pdf.HelveticaFont(doc)))));
        var ap = Pdf.Form(doc, new PdfRect(0, 0, w, h), cb, resources: fonts, matrix: RotationMatrix(a.Rotation));
        var d = Base(doc, page, a, "FreeText", r);
        var c = a.Color;
        d.Elements["/DA"] = new PdfString($"/Helv {ContentBuilder.N(a.FontSize)} Tf {ContentBuilder.N(c.R)} {ContentBuilder.N(c.G)} {ContentBuilder.N(c.B)} rg");
        d.Elements["/DR"] = Pdf.Dict(doc, ("Font", Pdf.Dict(doc, ("Helv", Pdf.HelveticaFont(doc)))));
        // /C holds the fill colour, not the text colour, and only when a fill is set. The text
        // colour travels in /DA.
        if (a.Fill is { } fc) d.Elements["/C"] = Pdf.Color(doc, fc);
        d.Elements["/BS"] = Pdf.Dict(doc, ("W", new PdfReal(a.Border)), ("S", Pdf.Name("S")));
        if (a.Rotation != 0) d.Elements["/Rotate"] = new PdfInteger(a.Rotation);
        SetAp(doc, d, ap);
        return Pdf.Register(doc, d);
    }

    // Helvetica-Bold (WinAnsi) font dictionary for the stamp overlay phrase.
    public static PdfDictionary HelveticaBold(PdfDocument doc) => Pdf.Dict(doc,
        ("Type", Pdf.Name("Font")), ("Subtype", Pdf.Name("Type1")),
        ("BaseFont", Pdf.Name("Helvetica-Bold")), ("Encoding", Pdf.Name("WinAnsiEncoding")));

    // Stamp: rounded rectangular outline with an inset rule, straight phrase.
    private static PdfReference Stamp(PdfDocument doc, PdfPage page, Annot a)
    {
        var r = a.Rect.Normalize();
        int rot = a.Rotation;
        bool swap = rot is 90 or 270;
        double w = swap ? r.Height : r.Width, h = swap ? r.Width : r.Height; // unrotated size
        // Split the phrase: first line large, each remaining line in a smaller size.
        var lines = Helvetica.Sanitize(a.OverlayText ?? "").Replace("\r", "")
            .Split('\n').Where(l => l.Length > 0).ToArray();
        if (lines.Length == 0) lines = new[] { " " };
        // s is the frame stroke width, 5% of the shorter side and at least 1.2. The text area
        // leaves 6s of height and 8s of width free for the two frames.
        double s = Math.Max(1.2, Math.Min(w, h) * 0.05);
        double textH = h - s * 6;
        double innerW = w - s * 8;
        double size1 = Math.Min(textH * (lines.Length == 1 ? 0.62 : 0.46),
            innerW / Math.Max(0.001, Helvetica.BoldWidth(lines[0], 1)));
        // Every later line shares one size: at most 55% of the first, 24% of the text height, and
        // small enough that the widest later line fits. It is 0 when there is only one line.
        double sizeN = lines.Length > 1
            ? Math.Min(Math.Min(size1 * 0.55, textH * 0.24),
                lines.Skip(1).Min(l => innerW / Math.Max(0.001, Helvetica.BoldWidth(l, 1))))
            : 0;
        var cb = new ContentBuilder().Save().Gs("GS0").Stroke(a.Color).Fill(a.Color);
        // Outer frame and inner rule, both rounded rectangles at ~9-12% corner radius.
        cb.LineWidth(s);
        RoundedRect(cb, s / 2, s / 2, w - s, h - s, Math.Min(w, h) * 0.12);
        cb.StrokePath();
        cb.LineWidth(s * 0.5);
        RoundedRect(cb, s * 2, s * 2, w - s * 4, h - s * 4, Math.Min(w, h) * 0.09);
        cb.StrokePath();
        // Straight lines stacked and centred as a block.
        double[] size = new double[lines.Length];
        size[0] = size1;
        for (int i = 1; i < lines.Length; i++) size[i] = sizeN;
        // The block is about 0.72×size1 for the first line's cap height plus 1.3×sizeN per extra
        // line. With one line of 33.6 and h=80, block=24.192 and yTop=27.904, which centres the
        // block at y=40.
        double block = size1 * 0.72 + (lines.Length - 1) * (sizeN * 1.3);
        double yTop = (h + block) / 2 - size1 * 0.72; // baseline of the first line
        for (int i = 0; i < lines.Length; i++)
        {
            double baseline = yTop;
            if (i > 0) baseline -= sizeN * 1.3 * i;
            // Each line is centred on its own width at its own size.
            double wd = Helvetica.BoldWidth(lines[i], size[i]);
            cb.Raw("BT")
              .Raw($"/PSB {ContentBuilder.N(size[i])} Tf")
              .Op("Tm", 1, 0, 0, 1, (w - wd) / 2, baseline).ShowText(lines[i])
              .Raw("ET");
        }
        cb.Restore();
        // ExtGState with constant opacity; font for the phrase.
        var res = ExtGState(doc, a.Opacity, multiply: false);
        // PSB must match the "/PSB" font name used in the content above.
        res.Elements["/Font"] = Pdf.Dict(doc, ("PSB", HelveticaBold(doc)));
        var ap = Pdf.Form(doc, new PdfRect(0, 0, w, h), cb, resources: res,
            matrix: RotationMatrix(a.Rotation));
        var d = Base(doc, page, a, "Stamp", r);
        d.Elements["/C"] = Pdf.Color(doc, a.Color);
        d.Elements["/Name"] = Pdf.Name("PdfStudio");
        // Stores the raw overlay text before sanitizing.
        d.Elements["/PSStamp"] = Pdf.Text(a.OverlayText ?? ""); // marks the custom appearance
        if (a.Rotation != 0) d.Elements["/Rotate"] = new PdfInteger(a.Rotation);
        SetAp(doc, d, ap);
        return Pdf.Register(doc, d);
    }

    // Signature flattened as a real image appearance: the image is aspect-fit and centred in
    // the rect, drawn under the annot opacity.
    private static PdfReference? Signature(PdfDocument doc, PdfPage page, Annot a)
    {
        var img = a.Image;
        // Returns null when there is no image or it has no area, so the annotation is skipped.
        if (img is null || img.Width <= 0 || img.Height <= 0) return null; // nothing to flatten
        var r = a.Rect.Normalize();
        int rot = a.Rotation;
        bool swap = rot is 90 or 270;
        double w = swap ? r.Height : r.Width, h = swap ? r.Width : r.Height; // unrotated box
        // Fits the image inside the box while keeping its aspect. For example, a 200×50 box and a
        // 400×200 image give s=0.25, a 100×50 image and an x offset of 50.
        double s = Math.Min(w / img.Width, h / img.Height);
        double iw = img.Width * s, ih = img.Height * s;
        // The image XObject fills the unit square, so cm both scales it to iw×ih and centres it.
        var cb = new ContentBuilder().Save().Gs("GS0")
            .Op("cm", iw, 0, 0, ih, (w - iw) / 2, (h - ih) / 2)
            .Raw("/Im0 Do").Restore();
        var res = ExtGState(doc, a.Opacity, multiply: false);
        res.Elements["/XObject"] = Pdf.Dict(doc, ("Im0", PdfEngine.ImageXObject(doc, img.Width, img.Height, img.Bgra, withAlpha: true)));
        var ap = Pdf.Form(doc, new PdfRect(0, 0, w, h), cb, resources: res,
            matrix: RotationMatrix(a.Rotation));
        // Saved with the Stamp subtype and told apart from text stamps by /Name and /PSSignature.
        var d = Base(doc, page, a, "Stamp", r);
        d.Elements["/Name"] = Pdf.Name("PdfStudioSignature");
        d.Elements["/PSSignature"] = new PdfBoolean(true); // marks the real image appearance
        if (a.Rotation != 0) d.Elements["/Rotate"] = new PdfInteger(a.Rotation);
        SetAp(doc, d, ap);
        return Pdf.Register(doc, d);
    }

    private static PdfReference Ink(PdfDocument doc, PdfPage page, Annot a)
    {
        // The raw bounds serve as BBox and /Rect. Strokes are drawn in page coordinates, and
        // nothing here adds the half line width.
        var rect = a.Bounds;
        var cb = new ContentBuilder().Save().Gs("GS0").Stroke(a.Color).LineWidth(a.Width).Raw("1 J 1 j");
        foreach (var path in a.Paths)
        {
            // A path needs at least one x,y pair. A single point gets a 0.01-long segment so the
            // round cap (1 J) shows as a dot.
            if (path.Length < 2) continue;
            cb.MoveTo(path[0], path[1]);
            if (path.Length == 2) cb.LineTo(path[0] + 0.01, path[1]); // single dot
            // An odd trailing number is ignored.
            for (int i = 2; i + 1 < path.Length; i += 2) cb.LineTo(path[i], path[i + 1]);
            cb.StrokePath();
        }
        cb.Restore();
        var ap = Pdf.Form(doc, rect, cb, ExtGState(doc, a.Opacity, false));
        var d = Base(doc, page, a, "Ink", rect);
        // /InkList lists every path, including those skipped when drawing.
        d.Elements["/InkList"] = new PdfArray(doc, a.Paths.Select(p => (PdfItem)Pdf.Arr(doc, p)).ToArray());
        d.Elements["/C"] = Pdf.Color(doc, a.Color);
        d.Elements["/CA"] = new PdfReal(a.Opacity);
        d.Elements["/BS"] = Pdf.Dict(doc, ("W", new PdfReal(a.Width)), ("S", Pdf.Name("S")));
        SetAp(doc, d, ap);
        return Pdf.Register(doc, d);
    }

    // Arrow head triangle {tip, left, right} appended at a line's end; size scales with width.
    public static (double X, double Y)[] ArrowHead(double x1, double y1, double x2, double y2, double width)
    {
        // The head length comes from Annot.ArrowSize, and the half-width is 45% of it. For
        // example, (0,0)→(10,0) with size 6 gives base (4,0) and corners (4,2.7) and (4,-2.7).
        double size = Annot.ArrowSize(width);
        double dx = x2 - x1, dy = y2 - y1;
        // The floor avoids dividing by zero. A zero-length line gives a zero direction, so all
        // three points collapse onto the tip.
        double len = Math.Max(1e-6, Math.Sqrt(dx * dx + dy * dy));
        double ux = dx / len, uy = dy / len; // unit direction
        double baseX = x2 - ux * size, baseY = y2 - uy * size;
        double perp = size * 0.45;
        return new[] { (x2, y2), (baseX - uy * perp, baseY + ux * perp), (baseX + uy * perp, baseY - ux * perp) };
    }

    // Straight segment, optionally tipped with a filled arrow head at the end point.
    private static PdfReference? Line(PdfDocument doc, PdfPage page, Annot a)
    {
        // Only the first path's first two points are used. Anything after them is ignored.
        if (a.Paths.Count == 0 || a.Paths[0].Length < 4) return null;
        var pts = a.Paths[0];
        var (x1, y1, x2, y2) = (pts[0], pts[1], pts[2], pts[3]);
        var cb = new ContentBuilder().Save().Gs("GS0").Stroke(a.Color).Fill(a.Color)
            .LineWidth(a.Width).Raw("1 J 1 j"); // round joins/caps so the head meets the shaft
        if (a.Arrow)
        {
            var head = ArrowHead(x1, y1, x2, y2, a.Width);
            // Ending the shaft at the midpoint of the head's base keeps the round cap of a thick
            // stroke from poking past the tip.
            double mx = (head[1].X + head[2].X) / 2, my = (head[1].Y + head[2].Y) / 2;
            cb.MoveTo(x1, y1).LineTo(mx, my).StrokePath(); // shaft stops at the head base
            cb.MoveTo(head[0].X, head[0].Y).LineTo(head[1].X, head[1].Y).LineTo(head[2].X, head[2].Y)
              .Close().FillPath();
        }
        else cb.MoveTo(x1, y1).LineTo(x2, y2).StrokePath();
        cb.Restore();
        var rect = a.Bounds;
        var ap = Pdf.Form(doc, rect, cb, ExtGState(doc, a.Opacity, false));
        var d = Base(doc, page, a, "Line", rect);
        d.Elements["/L"] = Pdf.Arr(doc, new[] { x1, y1, x2, y2 });
        // The start has no ending; the end is a closed arrow when Arrow is set.
        d.Elements["/LE"] = new PdfArray(doc, Pdf.Name("None"),
            Pdf.Name(a.Arrow ? "ClosedArrow" : "None"));
        d.Elements["/C"] = Pdf.Color(doc, a.Color);
        if (a.Arrow) d.Elements["/IC"] = Pdf.Color(doc, a.Color); // fill the arrow head
        d.Elements["/CA"] = new PdfReal(a.Opacity);
        d.Elements["/BS"] = Pdf.Dict(doc, ("W", new PdfReal(a.Width)), ("S", Pdf.Name("S")));
        SetAp(doc, d, ap);
        return Pdf.Register(doc, d);
    }

    private static void EllipsePath(ContentBuilder cb, double x, double y, double w, double h)
    {
        // k is the Bézier quarter-circle factor. The four curves run counter-clockwise from the
        // rightmost point.
        double rx = w / 2, ry = h / 2, cx = x + rx, cy = y + ry, k = 0.5522847498;
        cb.MoveTo(cx + rx, cy);
        cb.CurveTo(cx + rx, cy + ry * k, cx + rx * k, cy + ry, cx, cy + ry);
        cb.CurveTo(cx - rx * k, cy + ry, cx - rx, cy + ry * k, cx - rx, cy);
        cb.CurveTo(cx - rx, cy - ry * k, cx - rx * k, cy - ry, cx, cy - ry);
        cb.CurveTo(cx + rx * k, cy - ry, cx + rx, cy - ry * k, cx + rx, cy);
        cb.Close();
    }

    private static PdfReference Ellipse(PdfDocument doc, PdfPage page, Annot a)
    {
        var r = a.Rect.Normalize();
        // The ellipse is inset by half the stroke width so the stroke stays inside the rect. With
        // Width 0 there is no stroke, and any fill covers the full rect.
        double pad = a.Width / 2;
        var cb = new ContentBuilder().Save().Gs("GS0");
        if (a.Fill is { } f) { cb.Fill(f); EllipsePath(cb, r.X1 + pad, r.Y1 + pad, r.Width - a.Width, r.Height - a.Width); cb.FillPath(); }
        if (a.Width > 0)
        {
            cb.Stroke(a.Color).LineWidth(a.Width);
            EllipsePath(cb, r.X1 + pad, r.Y1 + pad, r.Width - a.Width, r.Height - a.Width);
            cb.StrokePath();
        }
        cb.Restore();
        var ap = Pdf.Form(doc, r, cb, ExtGState(doc, a.Opacity, false));
        var d = Base(doc, page, a, "Circle", r);
        d.Elements["/C"] = Pdf.Color(doc, a.Color);
        if (a.Fill is { } fc) d.Elements["/IC"] = Pdf.Color(doc, fc);
        d.Elements["/CA"] = new PdfReal(a.Opacity);
        d.Elements["/BS"] = Pdf.Dict(doc, ("W", new PdfReal(a.Width)), ("S", Pdf.Name("S")));
        SetAp(doc, d, ap);
        return Pdf.Register(doc, d);
    }

    private static PdfReference Square(PdfDocument doc, PdfPage page, Annot a)
    {
        var r = a.Rect.Normalize();
        double pad = a.Width / 2; // stroke is centered on path
        var cb = new ContentBuilder().Save().Gs("GS0");
        // The fill uses the same inset as the stroke, so its edge runs along the stroke's centre
        // line.
        if (a.Fill is { } fill) cb.Fill(fill).Rect(r.X1 + pad, r.Y1 + pad, r.Width - a.Width, r.Height - a.Width).FillPath();
        if (a.Width > 0)
            cb.Stroke(a.Color).LineWidth(a.Width).Rect(r.X1 + pad, r.Y1 + pad, r.Width - a.Width, r.Height - a.Width).StrokePath();
        cb.Restore();
        var ap = Pdf.Form(doc, r, cb, ExtGState(doc, a.Opacity, false));
        var d = Base(doc, page, a, "Square", r);
        d.Elements["/C"] = Pdf.Color(doc, a.Color);
        if (a.Fill is { } f) d.Elements["/IC"] = Pdf.Color(doc, f);
        d.Elements["/CA"] = new PdfReal(a.Opacity);
        d.Elements["/BS"] = Pdf.Dict(doc, ("W", new PdfReal(a.Width)), ("S", Pdf.Name("S")));
        SetAp(doc, d, ap);
        return Pdf.Register(doc, d);
    }
}
