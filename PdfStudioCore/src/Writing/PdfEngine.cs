/*
 * Loads, edits, protects, exports and rebuilds PDF documents held as byte arrays, using PdfSharp.
 * Most operations open the bytes through Open, change the PdfSharp object tree directly, and
 * serialize it again through Save. LoadForEditing lifts supported annotations out of the pages
 * into Annot values for the editor. Export later writes edited annotations back through
 * AnnotationWriter, after rebuilding the page order from one primary and several other source
 * documents. Text layers, watermarks, headers and footers are added as extra content streams
 * placed after the page's existing content, which is bracketed in q/Q.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;
using PdfSharp.Pdf.Security;

namespace PdfStudio.Core.Writing;

/// <summary>PDF operations implemented with PdfSharp.</summary>
public static class PdfEngine
{
    /// <summary>
    /// The MemoryStream is not writable, so nothing can change the caller's array through it.
    /// Modify is the default mode; page counting, page info and pages imported from non-primary
    /// sources use Import instead.
    /// </summary>
    static PdfDocument Open(byte[] bytes, PdfDocumentOpenMode mode = PdfDocumentOpenMode.Modify)
        => PdfReader.Open(new MemoryStream(bytes, writable: false), mode);

    static byte[] Save(PdfDocument doc)
    {
        // An existing Creator is kept, and only an empty one becomes "PdfStudio". After Sanitize
        // clears the Info dictionary, this line writes the Creator entry back.
        doc.Info.Creator = string.IsNullOrEmpty(doc.Info.Creator) ? "PdfStudio" : doc.Info.Creator;
        using var ms = new MemoryStream();
        // The false argument leaves the stream open, so ToArray can copy the bytes before the
        // using statement disposes the stream.
        doc.Save(ms, false);
        return ms.ToArray();
    }

    // ---------------------------------------------------------------------
    // Edit-session load: strip and extract the annotations this program can
    // round-trip (the rest stays in the page so saving cannot destroy it).

    public static LoadResult LoadForEditing(byte[] bytes, string? password = null)
    {
        // The raw-byte scan decides this before any parsing. Without a password, the original
        // bytes come back read-only, unparsed and unchanged.
        var encrypted = IsEncrypted(bytes);
        if (encrypted && string.IsNullOrEmpty(password))
            return new LoadResult { Bytes = bytes, ReadOnly = true, ReadOnlyReason = "encrypted" };

        PdfDocument doc;
        try
        {
            // The password is non-empty here, because the branch above has already returned for
            // encrypted input without one.
            doc = encrypted
                ? PdfReader.Open(new MemoryStream(bytes, false), password!, PdfDocumentOpenMode.Modify)
                : Open(bytes);
        }
        catch (Exception ex)
        {
            // Encryption that the raw-byte test cannot see surfaces here as a
            // parse/password failure; it is classified as encrypted too.
            var looksEncrypted = encrypted || ex.Message.Contains("password", StringComparison.OrdinalIgnoreCase)
                                           || ex.Message.Contains("encrypt", StringComparison.OrdinalIgnoreCase);
            // Any open failure returns the untouched bytes read-only. The reason is "invalid" only
            // when the file was not flagged as encrypted and the message mentions neither password
            // nor encryption.
            return new LoadResult
            {
                Bytes = bytes,
                ReadOnly = true,
                ReadOnlyReason = looksEncrypted ? "encrypted" : "invalid",
            };
        }

        // Decrypt so both saving and the viewer can read the file.
        var changed = false;
        if (encrypted)
        {
            // Removes encryption from the in-memory document, and setting changed forces a
            // re-save. The returned Bytes are therefore the decrypted file, not the input.
            doc.SecurityHandler.SetEncryptionToNoneAndResetPasswords();
            changed = true;
        }

        // Reads /SigFlags from the form dictionary and uses 0 when there is no form or no flag.
        // Only bit 1 is tested when the result is built.
        var sigFlags = Pdf.Number(Pdf.Deref(doc.Internals.Catalog.Elements["/AcroForm"])
            is PdfDictionary form ? form.Elements["/SigFlags"] : null) ?? 0;
        // A form counts only when /AcroForm holds a /Fields array with at least one entry.
        var hasForm = Pdf.Deref(doc.Internals.Catalog.Elements["/AcroForm"]) is PdfDictionary form2
            && Pdf.Deref(form2.Elements["/Fields"]) is PdfArray fields && fields.Elements.Count > 0;

        // Annotations that others reply to (/IRT) stay in the page.
        var managedNotes = new HashSet<int>();
        // The first pass covers every page, so a note that is replied to from another page is
        // still found. For example, if a reply on page 3 has /IRT 12 0 R, object 12 on page 1 is
        // kept in its page.
        foreach (PdfPage page in doc.Pages)
            if (Pdf.Deref(page.Elements["/Annots"]) is PdfArray arr)
                foreach (var raw in arr.Elements)
                    if (Pdf.Deref(raw) is PdfDictionary d
                        && d.Elements["/IRT"] is PdfReference irt)
                        managedNotes.Add(irt.ObjectNumber);

        // Each lifted annotation is paired with its zero-based page index.
        var annots = new List<(int PageIndex, Annot Annot)>();
        for (var pi = 0; pi < doc.Pages.Count; pi++)
        {
            var page = doc.Pages[pi];
            // Pages with no /Annots array are not touched.
            if (Pdf.Deref(page.Elements["/Annots"]) is not PdfArray arr) continue;
            var keep = new List<PdfItem>();
            var removed = new HashSet<int>();
            foreach (var raw in arr.Elements)
            {
                var d = Pdf.Deref(raw) as PdfDictionary;
                // Entries that do not resolve to a dictionary are kept as they are.
                if (d == null) { keep.Add(raw); continue; }
                var subtype = Pdf.NameOf(d.Elements["/Subtype"]);
                // A missing /F counts as 0. Value 2 is the Hidden bit, and hidden annotations are
                // left in the page.
                var flags = (int)(Pdf.Number(d.Elements["/F"]) ?? 0);
                var isReply = d.Elements.ContainsKey("/IRT");
                var isManagedNote = raw is PdfReference r && managedNotes.Contains(r.ObjectNumber);
                // An annotation is lifted only when every condition holds: its subtype is in
                // Importable, it is not hidden, it is not a reply, it has no replies, and Parse
                // succeeds. For example, Ink without /InkList parses to null and stays in the
                // page.
                if (subtype != null && Importable.Contains(subtype) && (flags & 2) == 0
                    && !isReply && !isManagedNote
                    && Parse(d, subtype) is { } parsed)
                {
                    annots.Add((pi, parsed));
                    // The annotation's own object number and its popup's number are both recorded.
                    // The pruning below then also drops a popup entry that sits in the same array.
                    if (raw is PdfReference own) removed.Add(own.ObjectNumber);
                    if (d.Elements["/Popup"] is PdfReference popup) removed.Add(popup.ObjectNumber);
                    changed = true;
                }
                else keep.Add(raw);
            }
            // The array is rebuilt only when something was lifted out (direct annotations included,
            // which leave no object number in removed); otherwise the page is left as it was.
            if (keep.Count < arr.Elements.Count)
            {
                // Second filter over the kept entries. It drops popups that were listed by
                // reference, and popup dictionaries whose /Parent is an annotation that was lifted
                // out.
                var pruned = keep.Where(it =>
                {
                    if (it is PdfReference r2 && removed.Contains(r2.ObjectNumber)) return false;
                    if (Pdf.Deref(it) is PdfDictionary d && Pdf.NameOf(d.Elements["/Subtype"]) == "Popup"
                        && d.Elements["/Parent"] is PdfReference p && removed.Contains(p.ObjectNumber)) return false;
                    return true;
                }).ToArray();
                // An emptied array is not written back; the /Annots key is removed instead.
                if (pruned.Length > 0) page.Elements["/Annots"] = new PdfArray(doc, pruned);
                else page.Elements.Remove("/Annots");
            }
        }

        // Kept bit-identical when nothing was rewritten (signature files).
        return new LoadResult
        {
            Bytes = changed ? Save(doc) : bytes,
            Annots = annots,
            HasSignatures = ((int)sigFlags & 1) != 0,
            HasForms = hasForm,
            WasEncrypted = encrypted,
        };
    }

    // ---------------------------------------------------------------------
    // Protection.

    public static byte[] Protect(byte[] bytes, Protection p)
    {
        // Unlike the other writers, this saves with doc.Save directly, so the Creator entry is not
        // filled in.
        var doc = Open(bytes);
        var s = doc.SecuritySettings;
        // A null user password becomes an empty one. With an empty user password the file opens
        // without a prompt, and only the permissions apply.
        s.UserPassword = p.UserPassword ?? "";
        // Owner password, in order: the given owner password, then the user password when nothing
        // is restricted, then 32 random hex characters. Any restrictions stay tied to an unknown
        // owner password, so neither an open file nor the user password lifts them.
        s.OwnerPassword = !string.IsNullOrEmpty(p.OwnerPassword) ? p.OwnerPassword!
            : (!string.IsNullOrEmpty(p.UserPassword) && p.AllowPrint && p.AllowCopy && p.AllowEdit ? p.UserPassword!
            : Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16)));
        // Each Allow flag controls several PdfSharp permissions. Print allows both normal and
        // full-quality printing, Copy allows content extraction, and Edit allows document changes,
        // annotations and page assembly. Form filling is always permitted. For example, with user
        // "abc", AllowPrint false and no owner password, the owner password is 32 random hex
        // characters.
        s.PermitPrint = p.AllowPrint;
        s.PermitFullQualityPrint = p.AllowPrint;
        s.PermitExtractContent = p.AllowCopy;
        s.PermitModifyDocument = p.AllowEdit;
        s.PermitAnnotations = p.AllowEdit;
        s.PermitFormsFill = true;
        s.PermitAssembleDocument = p.AllowEdit;
        // Selects PdfSharp's V5 security handler, and the save below then writes the file
        // encrypted with the settings above.
        doc.SecurityHandler.SetEncryptionToV5(true);
        using var ms = new MemoryStream();
        doc.Save(ms, false);
        return ms.ToArray();
    }

    // ---------------------------------------------------------------------
    // /Encrypt test: a name-token lookup that skips longer names such as
    // /EncryptMetadata.

    public static bool IsEncrypted(byte[] bytes)
    {
        // Latin1 turns each byte into exactly one char, so string indices equal byte offsets, even
        // in binary stream data.
        var s = Encoding.Latin1.GetString(bytes);
        // The step of 8 is the length of "/Encrypt". The whole file is scanned, stream contents
        // included.
        for (var i = 0; (i = s.IndexOf("/Encrypt", i, StringComparison.Ordinal)) >= 0; i += 8)
        {
            var after = i + 8;
            // The match counts only when the next character is not a letter. For example,
            // "/Encrypt 5 0 R" matches and "/EncryptMetadata" does not. A match at the very end of
            // the data is not counted.
            if (after < s.Length && !char.IsLetter(s[after])) return true;
        }
        return false;
    }

    // ---------------------------------------------------------------------
    // Annotation parsing.

    static Rgb? ColorOf(PdfItem? item)
    {
        // Works from the number of components in the array. 1 is gray and 3 is RGB. 4 is CMYK,
        // converted by (1−c)(1−k); for example [0 1 1 0] becomes (1,0,0). An empty array and any
        // other length give null, and the caller then picks its default.
        var c = Pdf.Numbers(item);
        if (c == null || c.Length == 0) return null;
        return c.Length switch
        {
            1 => new Rgb(c[0], c[0], c[0]),
            3 => new Rgb(c[0], c[1], c[2]),
            4 => new Rgb((1 - c[0]) * (1 - c[3]), (1 - c[1]) * (1 - c[3]), (1 - c[2]) * (1 - c[3])),
            _ => null,
        };
    }

    static DateTime ParseDate(string? s)
    {
        // A missing or non-matching date becomes the current local time.
        if (s == null) return DateTime.Now;
        var m = Regex.Match(s, @"D:(\d{4})(\d{2})?(\d{2})?(\d{2})?(\d{2})?(\d{2})?");
        // Year defaults to 2000, month and day to 1, and time fields to 0. The helper is only
        // called after the match succeeds.
        int G(int i, int def) => m.Groups[i].Success ? int.Parse(m.Groups[i].Value) : def;
        if (!m.Success) return DateTime.Now;
        try
        {
            // Day is clamped to 28 so no month can overflow: "D:20230231" becomes 28 February
            // 2023. Hours wrap mod 24 and minutes and seconds mod 60. Any time-zone suffix is
            // ignored. A year the DateTime constructor rejects, such as 0000, falls into the catch
            // and becomes now.
            return new DateTime(G(1, 2000), Math.Clamp(G(2, 1), 1, 12), Math.Clamp(G(3, 1), 1, 28),
                G(4, 0) % 24, G(5, 0) % 60, G(6, 0) % 60, DateTimeKind.Local);
        }
        catch { return DateTime.Now; }
    }

    /// <summary>
    /// Returns null for anything it cannot represent. LoadForEditing then leaves that annotation in
    /// the page.
    /// </summary>
    static Annot? Parse(PdfDictionary d, string subtype)
    {
        // Uses the invariant culture, so "0.5" parses with a dot under any system locale.
        double P(string fn) => double.Parse(fn, CultureInfo.InvariantCulture);
        var rectPts = Pdf.Numbers(d.Elements["/Rect"]);
        // /Rect must hold exactly four numbers.
        if (rectPts == null || rectPts.Length != 4) return null;
        var rect = PdfRect.FromPoints(rectPts[0], rectPts[1], rectPts[2], rectPts[3]);

        // Quads are the annotation's own text geometry (set by every text tool);
        // the rect-derived fallback covers externally-authored markup.
        List<Quad> Quads()
        {
            // /QuadPoints is used only when it holds a non-zero multiple of 8 numbers, with each
            // group of eight giving one quad. For example, 16 numbers give two quads, from slices
            // [0..8) and [8..16). Any other length falls back to one quad made from the rect.
            var qp = Pdf.Numbers(d.Elements["/QuadPoints"]);
            return qp is { Length: >= 8 } && qp.Length % 8 == 0
                ? Enumerable.Range(0, qp.Length / 8).Select(q => new Quad(qp[(q * 8)..(q * 8 + 8)])).ToList()
                : [Quad.FromRect(rect)];
        }

        // Only /BS /W is read, and the width defaults to 1 when the border style or its width is
        // absent.
        double BorderWidth() => Pdf.Number(Pdf.Deref(d.Elements["/BS"]) is PdfDictionary bs
            ? bs.Elements["/W"] : null) ?? 1;

        // Kept nullable so each subtype below can choose its own default colour; Highlight keeps
        // the yellow from the initializer.
        var color = ColorOf(d.Elements["/C"]);
        var annot = new Annot
        {
            Id = Pdf.Str(d.Elements["/NM"]) is { Length: > 0 } nm ? nm : Ids.New("a"),
            Color = color ?? Rgb.Yellow,
            Opacity = Pdf.Number(d.Elements["/CA"]) ?? 1,
            Author = Pdf.Str(d.Elements["/T"]),
            Contents = Pdf.Str(d.Elements["/Contents"]),
            Modified = ParseDate(Pdf.Str(d.Elements["/M"])),
            Rect = rect,
        };

        switch (subtype)
        {
            case "Highlight":
                annot.Type = AnnotType.Highlight;
                annot.Quads = Quads();
                break;
            case "Underline":
                annot.Type = AnnotType.Underline;
                annot.Quads = Quads();
                annot.Color = color ?? new Rgb(0, 0, 1);
                break;
            case "StrikeOut":
                annot.Type = AnnotType.StrikeOut;
                annot.Quads = Quads();
                annot.Color = color ?? Rgb.Red;
                break;
            case "Redact":
                annot.Type = AnnotType.Redact;
                annot.Quads = Quads();
                // Redactions are always black, whatever /C says. The interior colour /IC becomes
                // the optional fill.
                annot.Color = Rgb.Black;
                annot.Fill = ColorOf(d.Elements["/IC"]);
                annot.OverlayText = Pdf.Str(d.Elements["/OverlayText"]);
                break;
            case "Text":
                // Fixed-size icon centred on the original rectangle.
                annot.Type = AnnotType.Note;
                // For example, rect (100,200)–(120,230) has centre (110,215) and becomes
                // (99,204)–(121,226), a 22-point square.
                var cx = (rect.X1 + rect.X2) / 2;
                var cy = (rect.Y1 + rect.Y2) / 2;
                annot.Rect = new PdfRect(cx - 11, cy - 11, cx + 11, cy + 11);
                annot.Color = color ?? new Rgb(1, 0.82, 0.25);
                break;
            case "FreeText":
                annot.Type = AnnotType.FreeText;
                // Takes /DA as a string when possible, otherwise its ToString form, and otherwise
                // an empty string.
                var da = Pdf.Str(d.Elements["/DA"]) ?? d.Elements["/DA"]?.ToString() ?? "";
                // These match the number before Tf, three numbers before rg, and one before g. For
                // DA "/Helv 9 Tf 0 0 1 rg", that gives font size 9 and blue text. Without any fill
                // operator the text colour is black.
                var tf = Regex.Match(da, @"([\d.]+)\s+Tf");
                var rg = Regex.Match(da, @"([\d.]+)\s+([\d.]+)\s+([\d.]+)\s+rg");
                var g = Regex.Match(da, @"([\d.]+)\s+g\b");
                // Font size is floored at 4 and defaults to 12. For example, "/Helv 2 Tf" gives 4.
                annot.FontSize = tf.Success ? Math.Max(4, P(tf.Groups[1].Value)) : 12;
                // The DA text fill gives the text colour; /C is the background fill.
                annot.Color = rg.Success ? new Rgb(P(rg.Groups[1].Value), P(rg.Groups[2].Value), P(rg.Groups[3].Value))
                    : g.Success ? new Rgb(P(g.Groups[1].Value), P(g.Groups[1].Value), P(g.Groups[1].Value))
                    : Rgb.Black;
                annot.Fill = color; // /C — the background fill
                var rot = (int)(Pdf.Number(d.Elements["/Rotate"]) ?? 0);
                // Integer division snaps toward zero to a multiple of 90, and the last step wraps
                // the result into 0–359. So 100 gives 90, 45 gives 0, 450 gives 90, and −100 gives
                // −90 and then 270.
                annot.Rotation = (rot / 90 * 90 % 360 + 360) % 360;
                // Without a /BS dictionary the border is 0, not the default width of 1 that
                // BorderWidth would return.
                annot.Border = Pdf.Deref(d.Elements["/BS"]) is PdfDictionary ? BorderWidth() : 0;
                break;
            case "Ink":
                annot.Type = AnnotType.Ink;
                // Without /InkList the annotation is not lifted. Strokes with fewer than two
                // numbers are dropped.
                if (Pdf.Deref(d.Elements["/InkList"]) is not PdfArray list) return null;
                foreach (var stroke in list.Elements)
                {
                    var pts = Pdf.Numbers(stroke);
                    if (pts != null && pts.Length >= 2) annot.Paths.Add(pts);
                }
                annot.Width = BorderWidth();
                annot.Color = color ?? Rgb.Black;
                break;
            case "Stamp":
                {
                    var srot = (int)(Pdf.Number(d.Elements["/Rotate"]) ?? 0);
                    // Only stamps marked /PSSignature true are treated as signatures. The image
                    // must be found at /AP /N /Resources /XObject /Im0 and decode through
                    // ReadImage, or the stamp stays in the page.
                    if (Pdf.Deref(d.Elements["/PSSignature"]) is PdfBoolean sig && sig.Value)
                    {
                        // Read the stored image back from the appearance stream.
                        var im = Pdf.Deref(Pdf.Deref(Pdf.Deref(Pdf.Deref(
                            Pdf.Deref(d.Elements["/AP"]) is PdfDictionary ap2 ? ap2.Elements["/N"] : null)
                            is PdfDictionary n ? n.Elements["/Resources"] : null)
                            is PdfDictionary r ? r.Elements["/XObject"] : null)
                            is PdfDictionary x ? x.Elements["/Im0"] : null) is PdfDictionary xo ? xo : null;
                        var image = im != null ? ReadImage(im) : null;
                        if (image == null) return null;
                        annot.Type = AnnotType.Signature;
                        annot.Image = image;
                        annot.Rotation = (srot / 90 * 90 % 360 + 360) % 360;
                        annot.Color = Rgb.Black;
                    }
                    else
                    {
                        // A plain stamp is lifted only when it carries /PSStamp text. Stamps
                        // without it are left in the page.
                        var text = Pdf.Str(d.Elements["/PSStamp"]);
                        if (text == null) return null;
                        annot.Type = AnnotType.Stamp;
                        annot.OverlayText = text;
                        annot.Color = color ?? Rgb.Red;
                        // Stamps are drawn dead horizontal; turning one round keeps the
                        // choice instead of snapping back when the document is saved.
                        annot.Rotation = (srot / 90 * 90 % 360 + 360) % 360;
                    }
                    break;
                }
            case "Line":
                {
                    // /L is x1 y1 x2 y2, and any other length leaves the line in the page.
                    var l = Pdf.Numbers(d.Elements["/L"]);
                    if (l == null || l.Length != 4) return null;
                    annot.Type = AnnotType.Line;
                    annot.Paths = [l];
                    annot.Width = BorderWidth();
                    annot.Color = color ?? Rgb.Red;
                    // /LE arrowheads are folded into a single end arrow: a line whose
                    // only arrow is at its start is reversed so the arrow sits at the end.
                    var le = Pdf.Deref(d.Elements["/LE"]) as PdfArray;
                    // Missing /LE entries count as "None". Contains("Arrow") matches every arrow
                    // style name, such as OpenArrow or RClosedArrow.
                    var p1 = le?.Elements.Count > 0 ? Pdf.NameOf(le.Elements[0]) ?? "None" : "None";
                    var p2 = le?.Elements.Count > 1 ? Pdf.NameOf(le.Elements[1]) ?? "None" : "None";
                    if (p1.Contains("Arrow") && !p2.Contains("Arrow"))
                    {
                        // For example, /LE [/OpenArrow /None] on (0,0)→(50,10) becomes the path
                        // (50,10)→(0,0) with the arrow at its end. With arrows at both ends
                        // nothing is reversed, and Arrow is still true.
                        annot.Paths = [[l[2], l[3], l[0], l[1]]];
                        (p1, p2) = (p2, p1);
                    }
                    annot.Arrow = p1.Contains("Arrow") || p2.Contains("Arrow");
                    break;
                }
            case "Circle":
                // Circle maps to Ellipse and Square to Rect. /IC becomes the fill and stays null
                // when absent; the outline defaults to red.
                annot.Type = AnnotType.Ellipse;
                annot.Width = BorderWidth();
                annot.Fill = ColorOf(d.Elements["/IC"]);
                annot.Color = color ?? Rgb.Red;
                break;
            case "Square":
                annot.Type = AnnotType.Rect;
                annot.Width = BorderWidth();
                annot.Fill = ColorOf(d.Elements["/IC"]);
                annot.Color = color ?? Rgb.Red;
                break;
            // Reached only for subtypes outside the cases above. Importable lists the same eleven
            // subtypes.
            default:
                return null;
        }
        return annot;
    }

    // ---------------------------------------------------------------------
    // Export

    public static byte[] Export(ExportInput input)
    {
        // Only the primary source is opened for modification. The other sources are opened in
        // Import mode, and only when they are first needed.
        var doc = Open(input.Sources[input.Primary]);
        // Form values are applied before any page is removed or moved.
        if (input.FieldValues is { Count: > 0 }) Forms.Apply(doc, input.FieldValues);

        var primary = doc.Pages.Cast<PdfPage>().ToList();
        var rot = new Dictionary<PdfPage, int>();
        // Records each page's original rotation, keyed by page object, before anything changes it.
        foreach (var p in primary) rot[p] = NormalizeRotation(p);

        // Identity means the request lists exactly the primary pages, in order. For example, with
        // 3 primary pages, [(P,0),(P,1),(P,2)] leaves every page where it is.
        var identity = input.Pages.Count == primary.Count
            && input.Pages.Select((p, i) => p.Src == input.Primary && p.Index == i).All(x => x);

        // Maps every visual-order slot to its output page so annotations land on
        // the page they were drawn on even when the primary copy was rearranged.
        var pageFor = new Dictionary<string, PdfPage>();
        if (identity)
        {
            for (var i = 0; i < input.Pages.Count; i++) pageFor[input.Pages[i].Id] = primary[i];
        }
        else
        {
            var docs = new Dictionary<string, PdfDocument>();
            var keep = input.Pages.Where(p => p.Src == input.Primary).Select(p => p.Index).ToHashSet();
            // Removes unrequested primary pages from the end, so the indices still to be checked
            // stay valid.
            for (var i = primary.Count - 1; i >= 0; i--)
                if (!keep.Contains(i)) doc.Pages.RemoveAt(i);
            // Walk the requests in order, keeping each primary page's first occurrence.
            var placed = new HashSet<int>();
            for (var i = 0; i < input.Pages.Count; i++)
            {
                var pe = input.Pages[i];
                PdfPage outPage;
                // placed.Add fails for the second request of the same primary page. That request
                // falls to the else branch, which imports a fresh copy from the primary bytes
                // opened in Import mode.
                if (pe.Src == input.Primary && placed.Add(pe.Index))
                {
                    var pd = primary[pe.Index];
                    var at = IndexOf(doc, pd);
                    // For example, with primary pages p0, p1, p2 and requests [(P,2),(P,0)],
                    // removal leaves [p0,p2]. Slot 0 moves p2 from index 1 to index 0, and p0 is
                    // then already at index 1.
                    if (at != i) doc.Pages.MovePage(at, i);
                    outPage = pd;
                }
                else
                {
                    if (!docs.TryGetValue(pe.Src, out var src))
                    {
                        // Each non-primary source is parsed once and cached in docs for later
                        // pages.
                        src = Open(input.Sources[pe.Src], PdfDocumentOpenMode.Import);
                        docs[pe.Src] = src;
                    }
                    var srcPage = src.Pages[pe.Index];
                    // Insert adds the imported page at slot i and returns the new page object. The
                    // rotation stored for that object comes from the source page.
                    outPage = doc.Pages.Insert(i, srcPage);
                    rot[outPage] = NormalizeRotation(srcPage);
                }
                pageFor[pe.Id] = outPage;
            }
        }

        foreach (var pe in input.Pages)
        {
            var p = pageFor[pe.Id];
            // Final rotation is the original plus the requested extra, taken mod 360: 90 plus 270
            // gives 0. /Rotate is written only when the result differs from the current value.
            var r = (rot.GetValueOrDefault(p) + pe.Rotation) % 360;
            if (r != NormalizeRotation(p)) p.Elements["/Rotate"] = new PdfInteger(r);
        }

        // Only annotations on pages that reach the output are written. Redaction marks are
        // included only when asked for, and the rest are grouped by page.
        foreach (var group in input.Annots.Where(a => pageFor.ContainsKey(a.PageId)
            && (input.IncludeRedactMarks || a.Type != AnnotType.Redact)).GroupBy(a => a.PageId))
        {
            var page = pageFor[group.Key];
            // Writers that return null add nothing. New references are appended after any
            // annotations that stayed in the page at load time.
            var refs = group.Select(a => AnnotationWriter.Write(doc, page, a))
                .Where(r => r != null).Cast<PdfReference>().Cast<PdfItem>().ToList();
            if (refs.Count == 0) continue;
            if (Pdf.Deref(page.Elements["/Annots"]) is PdfArray existing)
                foreach (var x in refs) existing.Elements.Add(x);
            else page.Elements["/Annots"] = new PdfArray(doc, [.. refs]);
        }

        // Decorations go in last so watermarks and numbers sit on top of the file.
        var deco = input.Decorations;
        if (deco is { IsEmpty: false })
        {
            // One timestamp serves every page, so date fields agree across the document. Page
            // positions and the count come from the output order.
            var now = DateTime.Now;
            for (var i = 0; i < input.Pages.Count; i++)
                Decorate(doc, pageFor[input.Pages[i].Id], deco, i, input.Pages.Count, input.FileName, now);
        }

        doc.Info.ModificationDate = DateTime.Now;
        return Save(doc);
    }

    /// <summary>
    /// Adds an invisible, selectable text layer over a scanned page from word boxes
    /// with a top-left origin.
    /// </summary>
    public static byte[] AddTextLayer(byte[] bytes, int pageIndex, IReadOnlyList<OcrWord> words)
    {
        var doc = Open(bytes);
        // The page index is zero-based.
        var page = doc.Pages[pageIndex];
        // The content is wrapped in the display-to-user transform below, so rotated
        // pages come out right way up for every text lookup tool (selection included).
        var (m, _, dh) = DisplayToUser(page);

        // Text render mode 3 neither fills nor strokes, so the words are selectable but invisible.
        var ops = new ContentBuilder()
            .Save()
            .Op("cm", m)
            .Raw("BT")
            .Raw("3 Tr")
            ;
        foreach (var w in words)
        {
            var text = Helvetica.Sanitize(w.Text);
            // Words whose sanitized text is blank, or whose box has no positive size, are skipped.
            if (string.IsNullOrWhiteSpace(text) || w.Width <= 0 || w.Height <= 0) continue;
            // Word boxes have a top-left origin, so the baseline is flipped against the display
            // height. For example, with dh 842, top 100 and height 20, the size is 18.4 and the
            // baseline is 842 − 116 = 726.
            var size = Math.Max(1, w.Height * 0.92);
            var raw = Helvetica.Width(text, size);
            // Tz stretches the text so its drawn width equals the box width, clamped to 1–1000
            // percent. For example, a 50-point box over 30 points of text gives 166.67.
            var hScale = raw > 0 ? Math.Clamp(w.Width / raw * 100, 1, 1000) : 100;
            var baseline = dh - (w.Top + w.Height * 0.8);
            ops.Raw("/PSOcr " + ContentBuilder.N(size) + " Tf")
               .Op("Tz", hScale)
               .Op("Tm", 1, 0, 0, 1, w.Left, baseline)
               .ShowText(text);
        }
        ops.Raw("ET").Restore();

        var res = Pdf.Deref(page.Elements["/Resources"]) as PdfDictionary;
        if (res == null) { res = new PdfDictionary(doc); page.Elements["/Resources"] = res; }
        // Registers /PSOcr in the page's font resources, creating /Resources and /Font when
        // missing.
        var fonts = SubDict(doc, res, "/Font");
        fonts.Elements["/PSOcr"] = Pdf.HelveticaFont(doc);

        // Wrap the original content in q/Q so a leaked graphics op (cm/BT without a balancing Q) can never survive.
        var before = new PdfDictionary(doc);
        before.CreateStream(Encoding.Latin1.GetBytes("q\n"));
        var after = new PdfDictionary(doc);
        after.CreateStream([.. Encoding.Latin1.GetBytes("Q\n"), .. ops.ToBytes()]);
        // The contents become [q stream, original content, Q plus new operators]. The original may
        // be a single stream or an array, and an array is spliced in element by element.
        var list = new List<PdfItem> { Pdf.Register(doc, before) };
        var existing = page.Elements["/Contents"];
        if (Pdf.Deref(existing) is PdfArray arr) list.AddRange(arr.Elements);
        else if (existing != null) list.Add(existing);
        list.Add(Pdf.Register(doc, after));
        page.Elements["/Contents"] = new PdfArray(doc, [.. list]);
        return Save(doc);
    }

    /// <summary>
    /// The user-space to display-space mapping of a page: /CropBox clipping, then the
    /// page's /Rotate.
    /// </summary>
    static (double[] Matrix, double DisplayWidth, double DisplayHeight) DisplayToUser(PdfPage p)
    {
        // Uses /CropBox, then /MediaBox, then a 595×842 fallback. Min and Max accept corners given
        // in either order.
        var bounds = Pdf.Numbers(p.Elements["/CropBox"]) ?? Pdf.Numbers(p.Elements["/MediaBox"]) ?? [0, 0, 595, 842];
        var x0 = Math.Min(bounds[0], bounds[2]);
        var y0 = Math.Min(bounds[1], bounds[3]);
        var x1 = Math.Max(bounds[0], bounds[2]);
        var y1 = Math.Max(bounds[1], bounds[3]);
        var w = x1 - x0;
        var h = y1 - y0;
        // The matrix maps display coordinates to user space. For /Rotate 90 on a 0 0 612 792 box,
        // the display size is 792×612 and display point (dx,dy) maps to user (612−dy, dx). Display
        // (0,0) therefore lands at the user-space corner (612,0).
        return NormalizeRotation(p) switch
        {
            90 => ([0, 1, -1, 0, x1, y0], h, w),
            180 => ([-1, 0, 0, -1, x1, y1], w, h),
            270 => ([0, -1, 1, 0, x0, y1], h, w),
            _ => ([1, 0, 0, 1, x0, y0], w, h),
        };
    }

    /// <summary>
    /// Returns the existing subdictionary after dereferencing it, or stores a new direct one under
    /// the key.
    /// </summary>
    static PdfDictionary SubDict(PdfDocument doc, PdfDictionary parent, string key)
    {
        if (Pdf.Deref(parent.Elements[key]) is PdfDictionary d) return d;
        var created = new PdfDictionary(doc);
        parent.Elements[key] = created;
        return created;
    }

    static void Decorate(PdfDocument doc, PdfPage page, Decorations deco, int index, int count, string fileName, DateTime now)
    {
        var (m, w, h) = DisplayToUser(page);
        var ops = new ContentBuilder().Save().Op("cm", m);

        if (deco.HasWatermark)
        {
            var text = Helvetica.Sanitize(deco.WatermarkText.Trim());
            // The watermark runs along the diagonal from bottom-left to top-right. Its size is the
            // smaller of the requested size and the size at which the text spans 75% of the
            // diagonal. For example, on 595×842 the diagonal is about 1031. With a width of 5 per
            // point of size, the text fits at about 154.7, so a requested 60 stays 60.
            var angle = Math.Atan2(h, w);
            var diag = Math.Sqrt(w * w + h * h);
            var unit = Helvetica.BoldWidth(text, 1);
            var size = Math.Min(deco.WatermarkSize, unit > 0 ? diag * 0.75 / unit : deco.WatermarkSize);
            var tw = unit * size;
            var cos = Math.Cos(angle);
            var sin = Math.Sin(angle);
            // Start point that centres the text block on the page centre.
            var cx0 = w / 2 - cos * tw / 2 + sin * size * 0.36;
            var cy0 = h / 2 - sin * tw / 2 - cos * size * 0.36;
            // The watermark sits in its own q/Q, so its opacity and colour do not carry over into
            // the header and footer.
            ops.Save()
               .Gs("PSDecoGS")
               .Raw("BT")
               .Fill(deco.WatermarkColor)
               .Raw("/PSDecoB " + ContentBuilder.N(size) + " Tf")
               .Op("Tm", cos, sin, -sin, cos, cx0, cy0)
               .ShowText(text)
               .Raw("ET")
               .Restore();
        }

        // Skipping the first page hides only its header and footer; the watermark is still drawn
        // and numbering is unaffected. For example, 5 pages starting at 3 are numbered 3–7 with
        // total 7.
        var skip = deco.SkipFirstPage && index == 0;
        if (deco.HasHeaderFooter && !skip)
        {
            var size = deco.FontSize;
            var number = index + deco.StartNumber;
            var total = count + deco.StartNumber - 1;
            ops.Op("rg", 0.3, 0.3, 0.3);
            // The top baseline is 0.72·size below the margin line, so the tops of capitals sit at
            // the margin. Footers use the margin itself as the baseline.
            var top = h - deco.Margin - size * 0.72;
            var bottom = deco.Margin;
            // 0 = left, 1 = centre, 2 = right.
            void Put(string template, double y, int align)
            {
                if (string.IsNullOrWhiteSpace(template)) return;
                var s = Helvetica.Sanitize(Decorations.Expand(template, number, total, fileName, now));
                var w0 = Helvetica.Width(s, size);
                // For example, right alignment with width 595, margin 36 and text 100 wide puts x
                // at 459.
                var x = align == 0 ? deco.Margin
                    : align == 1 ? (w - w0) / 2
                    : w - deco.Margin - w0;
                ops.Raw("BT")
                   .Raw("/PSDeco " + ContentBuilder.N(size) + " Tf")
                   .Op("Tm", 1, 0, 0, 1, x, y)
                   .ShowText(s)
                   .Raw("ET");
            }
            Put(deco.HeaderLeft, top, 0);
            Put(deco.HeaderCenter, top, 1);
            Put(deco.HeaderRight, top, 2);
            Put(deco.FooterLeft, bottom, 0);
            Put(deco.FooterCenter, bottom, 1);
            Put(deco.FooterRight, bottom, 2);
        }
        ops.Restore();

        if (Pdf.Deref(page.Elements["/Resources"]) is not PdfDictionary res)
        {
            res = new PdfDictionary(doc);
            page.Elements["/Resources"] = res;
        }
        // Fonts and the opacity state are registered on every call, whether or not a watermark or
        // header is drawn. The /PSDecoGS entries ca and CA set the fill and stroke opacity.
        SubDict(doc, res, "/Font").Elements["/PSDeco"] = Pdf.HelveticaFont(doc);
        SubDict(doc, res, "/Font").Elements["/PSDecoB"] = AnnotationWriter.HelveticaBold(doc);
        SubDict(doc, res, "/ExtGState").Elements["/PSDecoGS"] = Pdf.Dict(doc, ("Type", Pdf.Name("ExtGState")),
            ("ca", new PdfReal(deco.WatermarkOpacity)), ("CA", new PdfReal(deco.WatermarkOpacity)));

        // Wrap the original content in q/Q so graphics state it leaves behind
        // (a stray cm, an unbalanced q) cannot leak into the decorations.
        var before = new PdfDictionary(doc);
        before.CreateStream(Encoding.Latin1.GetBytes("q\n"));
        var after = new PdfDictionary(doc);
        after.CreateStream([.. Encoding.Latin1.GetBytes("Q\n"), .. ops.ToBytes()]);
        var list = new List<PdfItem> { Pdf.Register(doc, before) };
        var existing = page.Elements["/Contents"];
        if (Pdf.Deref(existing) is PdfArray arr) list.AddRange(arr.Elements);
        else if (existing != null) list.Add(existing);
        list.Add(Pdf.Register(doc, after));
        page.Elements["/Contents"] = new PdfArray(doc, [.. list]);
    }

    /// <summary>
    /// Wraps any integer into 0–359, so −90 gives 270 and 450 gives 90. It does not snap to
    /// multiples of 90.
    /// </summary>
    static int NormalizeRotation(PdfPage p) => ((int)(Pdf.Number(p.Elements["/Rotate"]) ?? 0) % 360 + 360) % 360;

    /// <summary>
    /// Matches either the same page object or the same indirect reference, and returns −1 when
    /// neither is found.
    /// </summary>
    static int IndexOf(PdfDocument doc, PdfPage page)
    {
        for (var i = 0; i < doc.Pages.Count; i++)
            if (ReferenceEquals(doc.Pages[i], page)
                || (page.Reference != null && ReferenceEquals(doc.Pages[i].Reference, page.Reference))) return i;
        return -1;
    }

    // ---------------------------------------------------------------------
    // Redaction

    public static byte[] ReplacePagesWithImages(byte[] bytes, IReadOnlyList<RasterPage> raster, SanitizeOptions sanitize)
    {
        var doc = Open(bytes);
        var removedFields = new HashSet<int>();

        foreach (var rp in raster)
        {
            var page = doc.Pages[rp.Index];

            // Object numbers of every referenced annotation on a rasterized page are kept.
            // RemoveFields later drops form fields with those numbers.
            if (Pdf.Deref(page.Elements["/Annots"]) is PdfArray annots)
                foreach (var a in annots.Elements)
                    if (a is PdfReference r) removedFields.Add(r.ObjectNumber);

            // Strips the old page down so none of its content, structure, thumbnails or actions
            // survive. Without the removed boxes, the new MediaBox alone defines the page.
            foreach (var key in new[] { "/Contents", "/Annots", "/Resources", "/CropBox", "/BleedBox",
                "/TrimBox", "/ArtBox", "/Thumb", "/PieceInfo", "/StructParents", "/Group", "/B",
                "/Metadata", "/UserUnit", "/VP", "/AA", "/Tabs" })
                page.Elements.Remove(key);
            page.Elements["/MediaBox"] = Pdf.Arr(doc, 0, 0, rp.Width, rp.Height);
            // Rotation is reset to 0, so the image shows exactly as drawn.
            page.Elements["/Rotate"] = new PdfInteger(0);

            var xobj = ImageXObject(doc, rp.PixelWidth, rp.PixelHeight, rp.Bgra);
            var res = Pdf.Dict(doc,
                ("XObject", Pdf.Dict(doc, ("Im0", xobj))),
                ("Font", Pdf.Dict(doc, ("PSInv", Pdf.HelveticaFont(doc)))));
            page.Elements["/Resources"] = res;

            // cm scales the unit-square image to the full page size in points.
            var ops = new ContentBuilder()
                .Save()
                .Op("cm", rp.Width, 0, 0, rp.Height, 0, 0)
                .Raw("/Im0 Do")
                .Restore();

            foreach (var label in rp.Labels)
            {
                var text = Helvetica.Sanitize(label.Text.Trim());
                if (text.Length == 0) continue;
                var wUnit = Helvetica.Width(text, 1);
                // The label size is the smaller of 62% of the box height and the size that fills
                // 92% of its width, capped at 14; labels under 3 points are dropped. For example,
                // a 100×20 box with unit width 3 gives 12.4, and the text starts 31.4 points in.
                var size = Math.Min(label.Height * 0.62, wUnit > 0 ? label.Width * 0.92 / wUnit : label.Height);
                size = Math.Min(size, 14);
                if (size < 3) continue;
                var x2 = label.X + (label.Width - wUnit * size) / 2;
                var y2 = label.Y + (label.Height - size * 0.72) / 2;
                ops.Raw("BT")
                   .Raw("0 Tr")
                   .Fill(label.Color)
                   .Raw("/PSInv " + ContentBuilder.N(size) + " Tf")
                   .Op("Tm", 1, 0, 0, 1, x2, y2)
                   .ShowText(text)
                   .Raw("ET");
            }

            if (rp.Text.Count > 0)
            {
                // Mode 3 Tr makes this recognised text invisible; the visible labels above set
                // mode 0 in their own blocks. Angles arrive in degrees and become a rotation in
                // the text matrix.
                ops.Raw("BT").Raw("3 Tr");
                foreach (var t in rp.Text)
                {
                    var text = Helvetica.Sanitize(t.Text);
                    if (string.IsNullOrWhiteSpace(text)) continue;
                    var size = Math.Max(1, t.Size);
                    var raw = Helvetica.Width(text, size);
                    var hScale = raw > 0 && t.Width > 0 ? Math.Clamp(t.Width / raw * 100, 1, 1000) : 100;
                    var angle = t.Angle * Math.PI / 180;
                    var cos = Math.Cos(angle);
                    var sin = Math.Sin(angle);
                    ops.Raw("/PSInv " + ContentBuilder.N(size) + " Tf")
                       .Op("Tz", hScale)
                       .Op("Tm", cos, sin, -sin, cos, t.X, t.Y)
                       .ShowText(text);
                }
                ops.Raw("ET");
            }

            // All page content becomes one Flate-compressed stream, replacing whatever /Contents
            // held.
            var stream = new PdfDictionary(doc);
            stream.CreateStream(Deflate(ops.ToBytes()));
            stream.Elements["/Filter"] = Pdf.Name("FlateDecode");
            page.Elements["/Contents"] = Pdf.Register(doc, stream);
        }

        RemoveFields(doc, removedFields);
        // Sanitize runs on the whole document after every listed page has been replaced. Save then
        // sets a new modification date and Creator.
        Sanitize(doc, sanitize);

        doc.Info.ModificationDate = DateTime.Now;
        return Save(doc);
    }

    static byte[] Deflate(byte[] data)
    {
        var ms = new MemoryStream();
        // ZLibStream writes the zlib header and checksum that FlateDecode expects. Disposing it
        // flushes the final block before ToArray. leaveOpen keeps ms usable after that.
        using (var z = new ZLibStream(ms, CompressionLevel.Optimal, true))
            z.Write(data);
        return ms.ToArray();
    }

    /// <summary>Adds an /Image XObject; grayscale when the source is (scans).</summary>
    public static PdfReference ImageXObject(PdfDocument doc, int w, int h, byte[] bgra, bool withAlpha = false)
    {
        var gray = IsGray(bgra);

        byte[] rgb;
        // Gray images store one byte per pixel, taken from the blue channel. Colour images reorder
        // BGRA to RGB, so pixel B=10 G=20 R=30 becomes 30 20 10. The input must hold w·h·4 bytes.
        if (gray)
        {
            rgb = new byte[w * h];
            var j = 0;
            for (var i = 0; i < rgb.Length; i++) { rgb[i] = bgra[j]; j += 4; }
        }
        else
        {
            rgb = new byte[w * h * 3];
            var j = 0;
            for (var i = 0; i < rgb.Length; i += 3)
            {
                rgb[i] = bgra[j + 2];
                rgb[i + 1] = bgra[j + 1];
                rgb[i + 2] = bgra[j];
                j += 4;
            }
        }

        var img = Pdf.Dict(doc,
            ("Type", Pdf.Name("XObject")),
            ("Subtype", Pdf.Name("Image")),
            ("Width", new PdfInteger(w)),
            ("Height", new PdfInteger(h)),
            ("ColorSpace", Pdf.Name(gray ? "DeviceGray" : "DeviceRGB")),
            ("BitsPerComponent", new PdfInteger(8)),
            ("Filter", Pdf.Name("FlateDecode")));
        img.CreateStream(Deflate(rgb));

        // Alpha is ignored unless requested. Even then, a soft mask is attached only when at least
        // one pixel is not fully opaque.
        if (withAlpha)
        {
            var alpha = new byte[w * h];
            var opaque = true;
            var i = 3;
            for (var k = 0; k < alpha.Length; k++)
            {
                alpha[k] = bgra[i];
                if (bgra[i] != 255) opaque = false;
                i += 4;
            }
            if (!opaque)
            {
                var smask = Pdf.Dict(doc,
                    ("Type", Pdf.Name("XObject")),
                    ("Subtype", Pdf.Name("Image")),
                    ("Width", new PdfInteger(w)),
                    ("Height", new PdfInteger(h)),
                    ("ColorSpace", Pdf.Name("DeviceGray")),
                    ("BitsPerComponent", new PdfInteger(8)),
                    ("Filter", Pdf.Name("FlateDecode")));
                smask.CreateStream(Deflate(alpha));
                img.Elements["/SMask"] = Pdf.Register(doc, smask);
            }
        }
        return Pdf.Register(doc, img);
    }

    /// <summary>True when B = G = R for every pixel. Empty input counts as gray.</summary>
    internal static bool IsGray(byte[] bgra)
    {
        // Steps one pixel at a time and ignores the alpha byte.
        for (var i = 0; i < bgra.Length; i += 4)
            if (bgra[i] != bgra[i + 1] || bgra[i + 1] != bgra[i + 2]) return false;
        return true;
    }

    internal static SignatureImage? ReadImage(PdfDictionary img)
    {
        var w = (int)(Pdf.Number(img.Elements["/Width"]) ?? 0);
        var h = (int)(Pdf.Number(img.Elements["/Height"]) ?? 0);
        // Accepts only 8-bit DeviceGray or DeviceRGB images whose decoded data covers every pixel.
        // Other colour spaces and short data return null.
        if (w <= 0 || h <= 0 || (Pdf.Number(img.Elements["/BitsPerComponent"]) ?? 8) != 8 || img.Stream == null) return null;
        var cs = Pdf.NameOf(img.Elements["/ColorSpace"]);
        var comps = cs == "DeviceGray" ? 1 : cs == "DeviceRGB" ? 3 : 0;
        if (comps == 0) return null;
        var data = img.Stream.UnfilteredValue;
        if (data.Length < w * h * comps) return null;
        byte[]? alpha = null;
        // A soft mask shorter than one byte per pixel is ignored, and the image is then fully
        // opaque.
        if (Pdf.Deref(img.Elements["/SMask"]) is PdfDictionary sm && sm.Stream != null)
        {
            alpha = sm.Stream.UnfilteredValue;
            if (alpha.Length < w * h) alpha = null;
        }
        var b = new byte[w * h * 4];
        // Rebuilds BGRA, the reverse of the layout ImageXObject reads.
        for (var i = 0; i < w * h; i++)
        {
            var o = i * 4;
            if (comps == 1) { b[o] = b[o + 1] = b[o + 2] = data[i]; }
            else { b[o] = data[i * 3 + 2]; b[o + 1] = data[i * 3 + 1]; b[o + 2] = data[i * 3]; }
            b[o + 3] = alpha != null ? alpha[i] : (byte)255;
        }
        return new SignatureImage(w, h, b);
    }

    static void RemoveFields(PdfDocument doc, HashSet<int> removed)
    {
        if (removed.Count == 0 || Pdf.Deref(doc.Internals.Catalog.Elements["/AcroForm"]) is not PdfDictionary form) return;
        // Recurses through /Kids. A parent whose kids are all removed is dropped as well: a field
        // whose only kids are objects 10 and 11, both removed, disappears. Every kept parent with
        // kids gets a rebuilt /Kids array.
        PdfItem[] Prune(PdfArray arr)
        {
            var keep = new List<PdfItem>();
            foreach (var item in arr.Elements)
            {
                if (item is PdfReference r && removed.Contains(r.ObjectNumber)) continue;
                if (Pdf.Deref(item) is PdfDictionary d && Pdf.Deref(d.Elements["/Kids"]) is PdfArray kids)
                {
                    var pruned = Prune(kids);
                    if (pruned.Length == 0) continue;
                    d.Elements["/Kids"] = new PdfArray(doc, pruned);
                }
                keep.Add(item);
            }
            return [.. keep];
        }
        // Only the top-level /Fields array is replaced.
        if (Pdf.Deref(form.Elements["/Fields"]) is PdfArray fields)
            form.Elements["/Fields"] = new PdfArray(doc, Prune(fields));
    }

    public static void Sanitize(PdfDocument doc, SanitizeOptions o)
    {
        var cat = doc.Internals.Catalog.Elements;
        // Structure tree, mark info and page-piece data are removed whatever the options say.
        cat.Remove("/StructTreeRoot");
        cat.Remove("/MarkInfo");
        cat.Remove("/PieceInfo");

        if (o.Metadata)
        {
            cat.Remove("/Metadata");
            // Keys are copied to a list first, because entries are removed while looping.
            foreach (var key in doc.Info.Elements.Keys.ToList())
                doc.Info.Elements.Remove(key);
        }

        var names = Pdf.Deref(cat["/Names"]) as PdfDictionary;
        // Removes the open action, document-level additional actions and the JavaScript name tree.
        // Page-level actions are not touched here.
        if (o.JavaScript)
        {
            cat.Remove("/OpenAction");
            cat.Remove("/AA");
            names?.Elements.Remove("/JavaScript");
        }
        if (o.Attachments)
            names?.Elements.Remove("/EmbeddedFiles");
        if (o.Bookmarks)
            cat.Remove("/Outlines");
    }

    // ---------------------------------------------------------------------
    // Constructed documents

    public static byte[] ImagesToPdf(IEnumerable<(int W, int H, byte[] Bgra, double Dpi, double DpiY)> images, bool fitA4 = true)
    {
        var doc = new PdfDocument();
        foreach (var (iw, ih, bgra, dpi, dpiY) in images)
        {
            // Pixels become points at 72 per inch, and a zero or negative DPI counts as 96.
            var wPt = iw * 72.0 / (dpi > 0 ? dpi : 96);
            var hPt = ih * 72.0 / (dpiY > 0 ? dpiY : 96);
            var pageW = wPt; var pageH = hPt;
            var imgW = wPt; var imgH = hPt; var imgX = 0.0; var imgY = 0.0;
            if (fitA4)
            {
                var landscape = wPt > hPt;
                pageW = landscape ? 841.89 : 595.28;
                pageH = landscape ? 595.28 : 841.89;
                const double margin = 28;
                // The image is never enlarged. For example, 1920×1080 at 96 DPI is 1440×810 points
                // and goes on a landscape page. The scale is min(785.89/1440, 539.28/810, 1) ≈
                // 0.5458, which places the image at x 28, y ≈ 76.6.
                var scale = Math.Min(Math.Min((pageW - 2 * margin) / wPt, (pageH - 2 * margin) / hPt), 1.0);
                imgW = wPt * scale;
                imgH = hPt * scale;
                imgX = (pageW - imgW) / 2;
                imgY = (pageH - imgH) / 2;
            }

            var page = doc.AddPage();
            page.Elements["/MediaBox"] = Pdf.Arr(doc, 0, 0, pageW, pageH);
            var xobj = ImageXObject(doc, iw, ih, bgra);
            page.Elements["/Resources"] = Pdf.Dict(doc, ("XObject", Pdf.Dict(doc, ("Im0", xobj))));
            var content = new PdfDictionary(doc);
            content.CreateStream(new ContentBuilder()
                .Save()
                .Op("cm", imgW, 0, 0, imgH, imgX, imgY)
                .Raw("/Im0 Do")
                .Restore()
                .ToBytes());
            page.Elements["/Contents"] = Pdf.Register(doc, content);
        }
        return Save(doc);
    }

    public static byte[] BlankPage(double width, double height)
    {
        var doc = new PdfDocument();
        var page = doc.AddPage();
        page.Elements["/MediaBox"] = Pdf.Arr(doc, 0, 0, width, height);
        return Save(doc);
    }

    /// <summary>Number of pages in a document.</summary>
    public static int PageCount(byte[] bytes) => Open(bytes, PdfDocumentOpenMode.Import).PageCount;

    /// <summary>Size of each page in points and its rotation.</summary>
    public static List<(double W, double H, int Rotation)> PageInfo(byte[] bytes)
    {
        var doc = Open(bytes, PdfDocumentOpenMode.Import);
        return doc.Pages.Cast<PdfPage>().Select(p =>
        {
            // Only /MediaBox is read, with a 612×792 fallback. Width and height are not swapped
            // for rotation.
            var b = Pdf.Numbers(p.Elements["/MediaBox"]) ?? [0, 0, 612, 792];
            return (b[2] - b[0], b[3] - b[1], NormalizeRotation(p));
        }).ToList();
    }

    /// <summary>
    /// Must list the same subtypes that Parse handles.
    /// </summary>
    static readonly HashSet<string> Importable = ["Highlight", "Underline", "StrikeOut", "Text", "FreeText",
        "Ink", "Square", "Redact", "Stamp", "Line", "Circle"];
}
