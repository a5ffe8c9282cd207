/*
 * Reads and fills interactive form fields. Walk flattens the /Fields tree into Node records that
 * carry the full dotted name, the inherited type and flags, and the widget dictionaries. Read and
 * Apply both build on it. Read opens a copy of the bytes, classifies each node and finds each
 * widget's page through a map from page object number to page index. It drops push buttons, fields
 * of unknown type and fields with no widget on a page. Apply writes /V, then /AS or a newly drawn
 * /AP for each widget, and finally sets /NeedAppearances on the form dictionary.
 */
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;

namespace PdfStudio.Core.Writing;

/// <summary>AcroForm read-fill: flat inspection for the UI plus filled-value
/// application with freshly drawn widget appearances (the form is marked
/// /NeedAppearances true).</summary>
public static class Forms
{
    /// <summary>
    /// Masks over the /Ff value: each one is 1 shifted left by the field-flag bit number minus one,
    /// so multiline bit 13 becomes 1 &lt;&lt; 12.
    /// </summary>
    private const int FfReadOnly = 1;
    private const int FfMultiline = 1 << 12;
    private const int FfRadio = 1 << 15;
    private const int FfPushButton = 1 << 16;
    private const int FfCombo = 1 << 17;

    /// <summary>Resolved terminal fields walking the /Fields tree; kids inherit
    /// type/flags from the nearest ancestor.
    /// Guards against cyclic /Kids graphs via a visited set.</summary>
    private static IEnumerable<Node> Walk(PdfDocument doc)
    {
        // Without an /AcroForm dictionary holding a /Fields array the walk yields nothing, so Read
        // returns an empty list and Apply changes nothing.
        if (Pdf.Deref(doc.Internals.Catalog.Elements["/AcroForm"]) is not PdfDictionary acro
            || Pdf.Deref(acro.Elements["/Fields"]) is not PdfArray roots) yield break;
        var stack = new Stack<(PdfDictionary Dict, string Name, string Type, int Flags)>();
        // Roots are pushed in reverse so the first root is popped first, which keeps the output in
        // document order.
        foreach (var r in roots.Elements.Reverse())
            if (Pdf.Deref(r) is PdfDictionary d) stack.Push((d, "", null, 0));
        // Uses identity comparison so the same object reached twice is noticed; a revisited
        // dictionary is skipped, which also stops /Kids cycles.
        var seen = new HashSet<PdfDictionary>(System.Collections.Generic.ReferenceEqualityComparer.Instance);
        while (stack.Count > 0)
        {
            var (f, prefix, inType, inFlags) = stack.Pop();
            if (!seen.Add(f)) continue;
            string part = Pdf.Str(f.Elements["/T"]);
            // A node without /T keeps its parent's name; for example prefix "a" with /T "b" gives
            // "a.b", and a root with /T "x" gives "x".
            string name = part == null ? prefix : prefix.Length > 0 ? prefix + "." + part : part;
            string type = Pdf.NameOf(f.Elements["/FT"]) ?? inType;
            // An explicit /Ff replaces the inherited flags outright instead of combining with
            // them, and a non-numeric /Ff counts as 0.
            int flags = f.Elements.ContainsKey("/Ff") ? (int)Pdf.Number(f.Elements["/Ff"]).GetValueOrDefault() : inFlags;
            var widgets = new List<PdfDictionary>();
            var kidFields = new List<PdfDictionary>();
            if (Pdf.Deref(f.Elements["/Kids"]) is PdfArray kids)
            {
                // Kids carrying /T are child fields to descend into; kids without /T are treated
                // as this field's widget annotations.
                foreach (var k in kids.Elements)
                    if (Pdf.Deref(k) is PdfDictionary kid)
                        (kid.Elements.ContainsKey("/T") ? kidFields : widgets).Add(kid);
            }
            else if (Pdf.NameOf(f.Elements["/Subtype"]) == "Widget") widgets.Add(f);
            // Only named nodes with widgets are yielded, but intermediate fields still push their
            // children, whose names build on this one.
            if (widgets.Count > 0 && name.Length > 0) yield return new Node(f, name, type, flags, widgets);
            // Children are pushed in reverse so they pop in array order, giving a depth-first
            // preorder.
            for (int i = kidFields.Count - 1; i >= 0; i--) stack.Push((kidFields[i], name, type, flags));
        }
    }

    /// <summary>
    /// Maps each page's object number to its zero-based index; pages without an indirect reference
    /// are left out.
    /// </summary>
    private static Dictionary<int, int> PageIndexByObject(PdfDocument doc)
    {
        var m = new Dictionary<int, int>();
        for (int i = 0; i < doc.Pages.Count; i++)
            if (doc.Pages[i].Reference is { } r) m[r.ObjectNumber] = i;
        return m;
    }

    private static int PageOf(PdfDocument doc, PdfDictionary widget, Dictionary<int, int> pages)
    {
        // Tries the widget's /P page reference first; otherwise scans every page's /Annots for a
        // matching object number or the same dictionary instance, returning -1 when no page lists
        // the widget.
        if (widget.Elements["/P"] is PdfReference pr && pages.TryGetValue(pr.ObjectNumber, out int hit)) return hit;
        int? target = widget.Reference?.ObjectNumber;
        for (int i = 0; i < doc.Pages.Count; i++)
            if (Pdf.Deref(doc.Pages[i].Elements["/Annots"]) is PdfArray annots)
                foreach (var a in annots.Elements)
                    if ((a is PdfReference r2 && r2.ObjectNumber == target) || ReferenceEquals(Pdf.Deref(a), widget)) return i;
        return -1;
    }

    /// <summary>The non-Off key of /AP /N — the on-state name, or null when
    /// the widget has no such appearance dictionary.</summary>
    private static string OnValue(PdfDictionary widget)
    {
        // Returns the first key of the normal appearance dictionary other than Off, without its
        // slash; a dictionary holding only /Off yields null.
        if (Pdf.Deref(widget.Elements["/AP"]) is PdfDictionary ap
            && Pdf.Deref(ap.Elements["/N"]) is PdfDictionary n)
            return n.Elements.Keys.Select(k => k.TrimStart('/')).FirstOrDefault(k => k != "Off");
        return null;
    }

    private static string ValueOf(PdfItem v)
    {
        // Strings come back unchanged, names lose their leading slash and arrays are joined as "a,
        // b"; anything else, including a missing value, gives an empty string.
        switch (Pdf.Deref(v))
        {
            case PdfString s: return s.Value;
            case PdfName n: return n.Value.TrimStart('/');
            case PdfArray a: return string.Join(", ", a.Elements.Select(ValueOf));
            default: return "";
        }
    }

    public static List<FormField> Read(byte[] bytes)
    {
        PdfDocument doc = PdfReader.Open(new MemoryStream(bytes, false), PdfDocumentOpenMode.Import);
        // Built once per read so PageOf can resolve widgets that have /P without rescanning
        // annotations.
        var pages = PageIndexByObject(doc);
        var fields = new List<FormField>();
        foreach (var (dict, name, type, flags, widgets) in Walk(doc))
        {
            // The push-button bit is tested before the radio bit, so a field with both counts as
            // Other and is skipped.
            FieldKind kind = type switch
            {
                "Tx" => FieldKind.Text,
                "Ch" => FieldKind.Choice,
                "Btn" when (flags & FfPushButton) != 0 => FieldKind.Other,
                "Btn" when (flags & FfRadio) != 0 => FieldKind.Radio,
                "Btn" => FieldKind.CheckBox,
                _ => FieldKind.Other,
            };
            if (kind == FieldKind.Other) continue;
            var opts = new List<string>();
            // An /Opt entry that is an array contributes its first element; a plain entry is used
            // as it is.
            if (Pdf.Deref(dict.Elements["/Opt"]) is PdfArray optArr)
                foreach (var o in optArr.Elements)
                    opts.Add(Pdf.Deref(o) is PdfArray pair && pair.Elements.Count > 0 ? ValueOf(pair.Elements[0]) : ValueOf(o));
            // Default appearance: field first, then the first widget.
            var da = System.Text.RegularExpressions.Regex.Match(
                Pdf.Str(dict.Elements["/DA"]) ?? Pdf.Str(widgets[0].Elements["/DA"]) ?? "", @"([\d.]+)\s+Tf");
            // A missing /Rect becomes a zero box, and widgets that sit on no page are filtered
            // out.
            var ws = widgets.Select(w =>
            {
                double[] r = Pdf.Numbers(w.Elements["/Rect"]) ?? [0, 0, 0, 0];
                return new FieldWidget(PageOf(doc, w, pages), PdfRect.FromPoints(r[0], r[1], r[2], r[3]), OnValue(w));
            }).Where(w => w.PageIndex >= 0).ToList();
            // A field whose widgets all lie off every page is omitted.
            if (ws.Count == 0) continue;
            // FontSize is the number before Tf in /DA, so "/Helv 9 Tf 0 g" gives 9, while "0 Tf"
            // or no match gives 0; MaxLength is 0 when /MaxLen is absent.
            fields.Add(new FormField
            {
                Name = name, Kind = kind, Value = ValueOf(dict.Elements["/V"]), Options = opts,
                ReadOnly = (flags & FfReadOnly) != 0, Multiline = (flags & FfMultiline) != 0,
                Combo = (flags & FfCombo) != 0, MaxLength = (int)Pdf.Number(dict.Elements["/MaxLen"]).GetValueOrDefault(),
                FontSize = da.Success ? double.Parse(da.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) : 0,
                Widgets = ws,
            });
        }
        return fields;
    }

    /// <summary>Sets /V and rebuilds widget appearances for each named value;
    /// checkboxes and radio groups select the on-state matching the value.</summary>
    public static void Apply(PdfDocument doc, IReadOnlyDictionary<string, string> values)
    {
        // An empty map returns before /NeedAppearances is touched, leaving the document unchanged.
        if (values.Count == 0) return;
        foreach (var node in Walk(doc))
        {
            // Keys must be full dotted names as Walk builds them; fields missing from the map are
            // left alone and extra keys are ignored.
            if (!values.TryGetValue(node.Name, out string value)) continue;
            switch (node.Type)
            {
                // Push buttons hold no value, so they are left untouched.
                case "Btn" when (node.Flags & FfPushButton) != 0:
                    break;
                case "Btn":
                {
                    bool radio = (node.Flags & FfRadio) != 0;
                    string on = "Off";
                    foreach (var w in node.Widgets)
                    {
                        // A widget without an on-state name is treated as "Yes".
                        string state = OnValue(w) ?? "Yes";
                        // A radio widget turns on only when its on-state equals the value, while a
                        // checkbox turns on for anything but "" or "Off"; radio value "B" over
                        // widgets A and B sets /AS to Off and B and /V to B.
                        bool pick = radio ? state == value : value is not ("" or "Off");
                        if (pick) on = state;
                        w.Elements["/AS"] = Pdf.Name(pick ? state : "Off");
                    }
                    // /V stays Off when no widget matched.
                    node.Dict.Elements["/V"] = Pdf.Name(on);
                    break;
                }
                case "Tx" or "Ch":
                    // Choice fields are written the same way as text: /V becomes a string and the
                    // appearance draws it.
                    node.Dict.Elements["/V"] = Pdf.Text(value);
                    foreach (var w in node.Widgets) TextAppearance(doc, node, w, value);
                    break;
            }
        }
        // Asks viewers to regenerate appearances rather than rely only on the streams drawn here.
        if (Pdf.Deref(doc.Internals.Catalog.Elements["/AcroForm"]) is PdfDictionary acro)
            acro.Elements["/NeedAppearances"] = new PdfBoolean(true);
    }

    /// <summary>
    /// Replaces the widget's whole /AP with a single /N stream sized to its rectangle, using the
    /// /DA font size and rgb colour.
    /// </summary>
    private static void TextAppearance(PdfDocument doc, Node node, PdfDictionary w, string value)
    {
        double[] r = Pdf.Numbers(w.Elements["/Rect"]) ?? [0, 0, 0, 0];
        double ww = Math.Abs(r[2] - r[0]), hh = Math.Abs(r[3] - r[1]);
        // Here the widget's /DA wins over the field's, the reverse of the order Read uses.
        string da = Pdf.Str(w.Elements["/DA"]) ?? Pdf.Str(node.Dict.Elements["/DA"]) ?? "";
        var daT = System.Text.RegularExpressions.Regex.Match(da, @"([\d.]+)\s+Tf");
        double size = daT.Success ? double.Parse(daT.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) : 0;
        // Only an rg operator is recognised, so grey or CMYK colours fall back to black.
        var daC = System.Text.RegularExpressions.Regex.Match(da, @"([\d.]+)\s+([\d.]+)\s+([\d.]+)\s+rg");
        var color = daC.Success ? new Rgb(P(daC.Groups[1].Value), P(daC.Groups[2].Value), P(daC.Groups[3].Value)) : Rgb.Black;
        static double P(string s) => double.Parse(s, System.Globalization.CultureInfo.InvariantCulture);
        bool multi = (node.Flags & FfMultiline) != 0;
        string text = Helvetica.Sanitize(value);
        // Auto size is 10 for multiline, otherwise 62% of the box height clamped to 4..12; a box
        // 20 high gives 12.4, clamped to 12.
        if (size <= 0) size = multi ? 10 : Math.Clamp(hh * 0.62, 4, 12);
        if (!multi)
        {
            // Single-line fields never scroll a fixed-size baked-in appearance
            // away under a rewritten value — shrink once instead of clipping.
            double tw = Helvetica.Width(text, size);
            // Shrinks in proportion to fit the width minus a 2-point margin on each side, never
            // below 4; width 100 with text 192 wide at 12 gives 12 × 96 / 192 = 6.
            if (tw > ww - 4 && tw > 0) size = Math.Max(4, size * (ww - 4) / tw);
        }
        // Clips to a rectangle inset by 1, and /Tx BMC ... EMC brackets the variable text.
        var cb = new ContentBuilder()
            .Raw("/Tx BMC").Save().Rect(1, 1, ww - 2, hh - 2).Raw("W n")
            .Raw("BT").Fill(color).Raw("/Helv " + ContentBuilder.N(size) + " Tf");
        if (multi)
        {
            // The first baseline sits one font size below the top inset, and each later line drops
            // by 1.15 times the size; lines past the bottom are still emitted but clipped.
            double y = hh - 2 - size;
            foreach (var line in Helvetica.Wrap(text, size, ww - 4))
            {
                cb.Op("Tm", 1, 0, 0, 1, 2, y).ShowText(line);
                y -= size * 1.15;
            }
        }
        else cb.Op("Tm", 1, 0, 0, 1, 2, (hh - size * 0.72) / 2).ShowText(text);
        cb.Raw("ET").Restore().Raw("EMC");
        // The resources name the font /Helv so the Tf operator above resolves.
        var res = Pdf.Dict(doc, ("Font", Pdf.Dict(doc, ("Helv", Pdf.HelveticaFont(doc)))));
        w.Elements["/AP"] = Pdf.Dict(doc, ("N", Pdf.Form(doc, new PdfRect(0, 0, ww, hh), cb, res)));
    }

    /// <param name="Dict">Field dictionary holding /V and /FT.</param>
    /// <param name="Flags">Effective (possibly kid-inherited) /Ff bits.</param>
    private sealed record Node(PdfDictionary Dict, string Name, string Type, int Flags, List<PdfDictionary> Widgets);
}
