using System.Text;
using System.Text.RegularExpressions;
using PdfStudio.Core.Pdfium;
using PdfStudio.Core.Writing;

namespace PdfStudio.Core;

public sealed class DocumentSession : IDisposable
{
    public string Id { get; } = Ids.New("doc");
    public string? FilePath { get; set; }
    public string Name { get; set; }
    public string? SuggestedPath { get; set; }      // where Save should write (a .pdf copy for non-PDF imports)
    public bool ReadOnly { get; private set; }
    public bool HasSignatures { get; private set; }
    public bool Dirty { get; set; }
    public bool Redacted { get; private set; }
    public string? RedactOrigin { get; set; }   // path this doc was redacted from (for overwrite confirm)

    public Dictionary<string, Source> Sources { get; } = new();
    public string Primary { get; private set; } = "";
    public List<PageEntry> Pages { get; private set; } = new();
    public List<Annot> Annots { get; private set; } = new();
    public List<RedactionLogEntry> RedactionLog { get; private set; } = new();
    public Decorations Decorations { get; private set; } = new();
    public Dictionary<string, string> FieldValues { get; private set; } = new();
    public byte[] OriginalBytes { get; private set; } = [];
    public Protection? Protection
    {
        get => _protection;
        set { _protection = value; _protectionChanged = true; }
    }
    /// <summary>The form fields parsed from the current primary bytes (cached by identity, matching
    /// what <see cref="PdfEngine.Export(ExportInput)"/> reads, so widget order and values line up).</summary>
    private (string Primary, List<FormField> Fields)? _fields;
    /// <summary>The document's form fields: <see cref="Forms.Read"/> on the current primary bytes,
    /// refreshed when the primary source changes (export and save both build from those same bytes).
    /// Read-only documents have no form.</summary>
    public List<FormField> Fields
    {
        get
        {
            // Cache is keyed on the Primary key, so replacing the bytes of the same source (OCR)
            // does not refresh it.
            if (_fields?.Primary != Primary)
            {
                List<FormField> fields;
                try { fields = ReadOnly ? [] : Forms.Read(Sources[Primary].Bytes); }
                catch { fields = []; }    // a bad /Fields array on a foreign PDF degrades to "no form"
                _fields = (Primary, fields);
            }
            return _fields.Value.Fields;
        }
    }
    /// <summary>A field's current value: the user's entry if any, else its as-loaded value.</summary>
    public string FieldValue(FormField f) => FieldValues.TryGetValue(f.Name, out var v) ? v : f.Value;
    /// <summary>Sets a form field's value (recorded, undoable, persisted at save). Checkbox-style
    /// fields take "On" or ""; an unchanged value or a read-only field is a no-op.</summary>
    public void SetFieldValue(string name, string value)
    {
        var field = Fields.FirstOrDefault(x => x.Name == name);
        // Unknown names, read-only fields and unchanged values return before Commit, so they add
        // no undo step and leave Dirty untouched.
        if (field == null || field.ReadOnly || FieldValue(field) == value) return;
        Commit(ChangeKind.Annots, () => FieldValues[name] = value);
    }
    /// <summary>The page a widget lives on (primary-source pages only; appended/saved imports
    /// have no importable fields).</summary>
    public PageEntry? PageForWidget(FieldWidget w)
        => Pages.FirstOrDefault(p => p.Src == Primary && p.Index == w.PageIndex);
    private Protection? _protection;
    private bool _protectionChanged;
    private bool _sourcesChanged;   // a source's bytes were replaced (OCR text layer)

    /// <summary>True when the document is in its as-loaded state (no page-structure or
    /// field-value edits, no OCR stamp). Saving such a document has nothing to write: the original
    /// bytes already reflect it, bit for bit, encryption included.</summary>
    public bool Pristine => _undo.Count == 0 && _redo.Count == 0 && !_sourcesChanged && !_protectionChanged
                            && OriginalBytes.Length > 0;

    /// <summary>The bytes to write on Save: the untouched original when the document is
    /// Pristine (saving a PDF must not silently neuter its signatures), otherwise the rebuild.</summary>
    public byte[] BuildBytesForSave()
    {
        // A pristine document returns the untouched original, keeping signatures and encryption
        // bit-identical; any history entry, OCR stamp or protection change forces a rebuild.
        if (Pristine) return OriginalBytes;
        var b = BuildBytes(true);
        // Apply encryption to a generated copy immediately before writing.
        // Protect changes byte length, so every caller must use this returned array.
        return Protection is { } p && !ReadOnly ? PdfEngine.Protect(b, p) : b;
    }

    public void SetDecorations(Decorations d) => Commit(ChangeKind.Annots, () => Decorations = d.Clone());

    private DocumentSession(string name) => Name = name;

    // --- loading -----------------------------------------------------------

    public static DocumentSession Open(byte[] bytes, string name, string? password = null)
    {
        var doc = new DocumentSession(name) { OriginalBytes = bytes };
        var d = PdfEngine.LoadForEditing(bytes, password);
        // The password is passed again only for a read-only load, where d.Bytes are still the
        // encrypted original; otherwise d.Bytes are already decrypted.
        var pdf = PdfiumDocument.Open(d.Bytes, d.ReadOnly ? password : null);
        // An encrypted open that wasn't refused is one generated from a decrypted rebuild with
        // the original user password. Carry that exact encryption into the first supported save
        // without counting it as a change.
        if (d.WasEncrypted && !d.ReadOnly) doc._protection = new Protection { UserPassword = password };
        doc.ReadOnly = d.ReadOnly;
        doc.HasSignatures = d.HasSignatures;
        var key = doc.AddSourceRaw(d.Bytes, pdf, name);
        doc.Primary = key;
        doc.Pages = [.. Enumerable.Range(0, pdf.PageCount).Select(i => new PageEntry { Src = key, Index = i })];
        foreach (var (pi, a) in d.Annots)
            if (pi < doc.Pages.Count) { a.PageId = doc.Pages[pi].Id; doc.Annots.Add(a); }
        return doc;
    }

    private string AddSourceRaw(byte[] bytes, PdfiumDocument pdf, string name)
    {
        var key = Ids.New("src");
        Sources[key] = new Source(key, bytes, pdf, name);
        return key;
    }

    /// <summary>Append a document as a new source; the caller is expected to be inside
    /// a <see cref="Commit"/> and to hold a precise summary. Returns the new pages + imported annots.</summary>
    public (List<PageEntry> Pages, List<Annot> Annots) AddSource(byte[] bytes, string name)
    {
        var d = PdfEngine.LoadForEditing(bytes);
        // A password-protected or unreadable appended file is refused; only the primary open
        // supports passwords or read-only mode.
        if (d.ReadOnly) throw new InvalidOperationException(d.ReadOnlyReason == "encrypted" ? "ENCRYPTED" : "INVALID");
        var pdf = PdfiumDocument.Open(d.Bytes);
        var key = AddSourceRaw(d.Bytes, pdf, name);
        var pages = System.Linq.Enumerable.Range(0, pdf.PageCount).Select(i => new PageEntry { Src = key, Index = i }).ToList();
        var annots = new List<Annot>();
        // Unlike Open, no bounds check: an annotation index at or past the page count throws here.
        foreach (var (pi, a) in d.Annots) { a.PageId = pages[pi].Id; annots.Add(a); }
        return (pages, annots);
    }

    public void Emit(ChangeKind k) => Changed?.Invoke(k);
    public event Action<ChangeKind>? Changed;

    // --- history (snapshot-based; document sizes are small) ----------------

    private sealed record Snap(List<PageEntry> Pages, List<Annot> Annots, string Primary, bool Redacted,
        List<RedactionLogEntry> Log, Decorations Decorations, Dictionary<string, string> FieldValues);
    public string? SelectedAnnotId { get; set; }       // does NOT drive Dirty/history: selection ≠ change
    public HashSet<string> SelectedPages { get; } = new();   // transient, does not drive Dirty
    private readonly List<Snap> _undo = new(), _redo = new();

    private Snap TakeSnap() => new([.. Pages.Select(p => p.Clone())], [.. Annots.Select(a => a.Clone())],
                                      Primary, Redacted, [.. RedactionLog], Decorations.Clone(), new(FieldValues));

    private void Restore(Snap s)
    {
        // Only page identity, rotation or source changes count as structural; everything else is
        // reported as an annotation change.
        var sourcesChanged = s.Primary != Primary || s.Pages.Count != Pages.Count
            || s.Pages.Zip(Pages).Any(t => t.First.Id != t.Second.Id || t.First.Rotation != t.Second.Rotation || t.First.Src != t.Second.Src);
        // Snapshot lists are adopted directly, not copied; TakeSnap cloned them, and the current
        // state was pushed to the other stack first.
        Pages = s.Pages; Annots = s.Annots; Primary = s.Primary; Redacted = s.Redacted; RedactionLog = s.Log; Decorations = s.Decorations; FieldValues = s.FieldValues;
        // Selections pointing at items that no longer exist after the restore are cleared so the
        // UI never holds a dangling id.
        if (SelectedAnnotId != null && Annots.All(a => a.Id != SelectedAnnotId)) SelectedAnnotId = null;
        SelectedPages.RemoveWhere(id => Pages.All(p => p.Id != id));
        Dirty = true;
        Emit(sourcesChanged ? ChangeKind.Pages : ChangeKind.Annots);
        Emit(ChangeKind.Meta);
    }

    public void Commit(ChangeKind kind, Action mutate)
    {
        // Read-only documents silently ignore every edit, so mutate never runs and history stays
        // empty.
        if (ReadOnly) return;
        _undo.Add(TakeSnap());
        // History keeps at most 200 snapshots; the oldest is dropped first.
        if (_undo.Count > 200) _undo.RemoveAt(0);
        // Any new edit discards the redo branch.
        _redo.Clear();
        mutate();
        Dirty = true;
        Emit(kind);
        Emit(ChangeKind.Meta);
    }

    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;

    public void Undo()
    {
        if (_undo.Count == 0) return;
        var s = _undo[^1]; _undo.RemoveAt(_undo.Count - 1);
        _redo.Add(TakeSnap());
        Restore(s);
    }

    public void Redo()
    {
        if (_redo.Count == 0) return;
        var s = _redo[^1]; _redo.RemoveAt(_redo.Count - 1);
        _undo.Add(TakeSnap());
        Restore(s);
    }

    public void MarkSaved(string path)
    {
        FilePath = path; Name = Path.GetFileName(path); Dirty = false; SuggestedPath = null; RedactOrigin = null;
        Emit(ChangeKind.Meta);
    }

    // --- queries -----------------------------------------------------------

    public PageEntry? PageById(string id) => Pages.FirstOrDefault(p => p.Id == id);
    public int PageIndexById(string id) => Pages.FindIndex(p => p.Id == id);
    public IEnumerable<Annot> AnnotsForPage(string pageId) => Annots.Where(a => a.PageId == pageId);
    public int RedactionCount => Annots.Count(a => a.Type == AnnotType.Redact);

    public PdfiumDocument PdfFor(PageEntry e) => Sources[e.Src].Pdf;
    public PageGeometry Geometry(PageEntry e) => PdfFor(e).GetGeometry(e.Index, e.Rotation);
    public PageText Text(PageEntry e) => PdfFor(e).GetText(e.Index);

    public byte[] RenderPage(PageEntry e, int widthPx, int heightPx, bool print = false)
        => PdfFor(e).Render(e.Index, widthPx, heightPx, e.Rotation, print);

    // --- OCR (for scanned pages) --------------------------------------------

    /// <summary>A page with (almost) no real text is a scan/image — candidate for OCR.</summary>
    public bool NeedsOcr(PageEntry e) => Text(e).Chars.Count(c => !c.Generated && !string.IsNullOrWhiteSpace(c.Value)) < 15;

    /// <summary>Adds a hidden OCR text layer to one page (via the save engine).</summary>
    public void AddOcrText(PageEntry e, IReadOnlyList<OcrWord> words)
    {
        if (words.Count == 0) return;
        var src = Sources[e.Src];
        var newBytes = PdfEngine.AddTextLayer(src.Bytes, e.Index, words);
        // swap in a fresh document/pdfium handle
        Sources[e.Src] = new Source(src.Key, newBytes, PdfiumDocument.Open(newBytes), src.Name);
        src.Pdf.Dispose();
        // Page entries keep their indexes, so this bypasses history; undo cannot remove the text
        // layer, and _sourcesChanged keeps Pristine false.
        _sourcesChanged = true; Dirty = true;                 // RedactOrigin (for overwrite-confirm) is cleared by MarkSaved
        Emit(ChangeKind.Pages); Emit(ChangeKind.Meta);
    }

    // --- redaction marks ---------------------------------------------------

    /// <summary>Full-page rect in display coords (the default redaction target).</summary>
    public PdfRect FullPageRect(PageEntry e)
    {
        var g = Geometry(e);
        var (ax, ay) = g.FromDisplay.Apply(0, 0);
        var (bx, by) = g.FromDisplay.Apply(g.Width, g.Height);
        return PdfRect.FromPoints(ax, ay, bx, by);
    }

    public int MarkPagesForRedaction(IEnumerable<int> pageIndexes, Rgb? fill, string? overlayText, string author)
    {
        // Out-of-range and repeated indexes are dropped, so each page gets at most one full-page
        // mark.
        var marks = pageIndexes.Where(i => i >= 0 && i < Pages.Count).Distinct()
            .Select(i => new Annot
            {
                PageId = Pages[i].Id, Type = AnnotType.Redact, Color = Rgb.Black, Fill = fill,
                OverlayText = string.IsNullOrWhiteSpace(overlayText) ? null : overlayText.Trim(), Author = author,
                Quads = [Quad.FromRect(FullPageRect(Pages[i]))]
            }).ToList();
        if (marks.Count > 0) Commit(ChangeKind.Annots, () => Annots.AddRange(marks));
        return marks.Count;
    }

    public int MarkAllOccurrences(string text, Rgb? fill, string? overlayText, string author) =>
        MarkHits(Search(t => Patterns.FindText(t, text, false, false)), fill, overlayText, author);

    /// <summary>Turns search hits into redaction marks in one undo step; returns how many.</summary>
    public int MarkHits(IEnumerable<SearchHit> hits, Rgb? fill, string? overlayText, string? author)
    {
        // Each search hit becomes one mark with one quad per rect.
        var marks = hits.Select(h => new Annot
        {
            PageId = h.PageId, Type = AnnotType.Redact, Color = Rgb.Black, Fill = fill,
            OverlayText = string.IsNullOrWhiteSpace(overlayText) ? null : overlayText.Trim(), Author = author,
            Quads = [.. h.Rects.Select(Quad.FromRect)]
        }).ToList();
        if (marks.Count > 0) Commit(ChangeKind.Annots, () => Annots.AddRange(marks));
        return marks.Count;
    }

    // --- build save/export bytes -------------------------------------------

    public byte[] BuildBytes(bool includeRedactMarks = true, IReadOnlyList<PageEntry>? pages = null)
    {
        // A read-only document always saves its original bytes unchanged.
        if (ReadOnly) return OriginalBytes;
        pages ??= Pages;
        // Annotations are filtered to the exported pages so a partial export carries no marks for
        // pages left out.
        var ids = pages.Select(p => p.Id).ToHashSet();
        return PdfEngine.Export(new ExportInput
        {
            Sources = Sources.ToDictionary(kv => kv.Key, kv => kv.Value.Bytes),
            Primary = Primary,
            Pages = pages,
            Annots = Annots.Where(a => ids.Contains(a.PageId)).ToList(),
            IncludeRedactMarks = includeRedactMarks,
            Decorations = Decorations,
            FileName = Name,
            FieldValues = FieldValues,
        });
    }

    // --- search ------------------------------------------------------------

    public List<SearchHit> Search(Func<string, List<TextMatch>> matcher, CancellationToken ct = default)
    {
        static string Clean(string s) => Regex.Replace(s, @"\s+", " ");
        var hits = new List<SearchHit>();
        for (var pi = 0; pi < Pages.Count; pi++)
        {
            ct.ThrowIfCancellationRequested();
            var e = Pages[pi];
            var pt = Text(e);
            foreach (var m in matcher(pt.Text))
            {
                var (s, en) = pt.CharRange(m.Start, m.End);
                var rects = pt.RectsForRange(s, en);
                // Matches with no drawable rectangles are skipped rather than reported.
                if (rects.Count == 0) continue;
                // Context is up to 40 characters each side, with whitespace runs collapsed to
                // single spaces.
                var before = Clean(pt.Text[Math.Max(0, m.Start - 40)..m.Start]);
                var after  = Clean(pt.Text[m.End..Math.Min(pt.Text.Length, m.End + 40)]);
                hits.Add(new SearchHit(e.Id, pi, rects, m, before, Clean(m.Text), after));
            }
        }
        return hits;
    }

    // --- apply redactions (shared by toolbar and batch runner) -------------

    /// <summary>
    /// Rasterize each marked page, burn fill + overlay text into the image, keep the uncovered
    /// text as an invisible layer, then rebuild from the current state. Returns pages redacted.
    /// </summary>
    public int ApplyRedactions(RedactOptions options, IProgress<(int Done, int Total)>? progress = null)
    {
        var r = ComputeRedactions(options, progress);
        if (r == null) return 0;
        CommitRedactions(r);
        return r.PageCount;
    }

    public sealed class RedactionResult
    {
        public required (List<PageEntry> Pages, List<Annot> Annots) Fresh { get; init; }
        public int PageCount { get; init; }
        public List<RedactionLogEntry> Log { get; init; } = new();  // what every applied redaction covered
    }

    /// <summary>Redact without touching pages, annotations or history. Rasterizes each
    /// marked page at an adaptive DPI (high for typical pages, capped so a giant scan/poster can't
    /// explode memory), burns the boxes in, and rebuilds the document as a new source.</summary>
    public RedactionResult? ComputeRedactions(RedactOptions options, IProgress<(int Done, int Total)>? progress = null)
    {
        var marks = Annots.Where(a => a.Type == AnnotType.Redact).ToList();
        if (marks.Count == 0) return null;
        // Marks whose page was deleted keep their PageId; filtering on index >= 0 skips them so
        // they neither render nor count in PageCount.
        var marked = marks.Select(m => m.PageId).Distinct().Where(id => PageIndexById(id) >= 0).ToList();
        // Rasterizes from a rebuild of the current state without the red marks, so the burned
        // image reflects page order, rotation and decorations but not the mark outlines
        // themselves.
        var bytes = BuildBytes(includeRedactMarks: false);
        var pages = new List<RasterPage>();
        var log = new List<RedactionLogEntry>();                          // filled in after each raster, before the source vanishes
        var ts = DateTime.Now;
        using (var pdf = PdfiumDocument.Open(bytes))
        {
            var done = 0;
            foreach (var pid in marked)
            {
                progress?.Report((done++, marked.Count));
                var i = PageIndexById(pid);
                var g = pdf.GetGeometry(i, 0);
                // Adaptive DPI: aim for the requested dpi, but cap at ~40 million pixels per page.
                var scale = Math.Min(options.Dpi / 72.0, Math.Sqrt(40_000_000.0 / (g.Width * g.Height)));
                // Rounding can reach zero on a degenerate page; a 1-pixel minimum keeps the bitmap
                // and the toPx scale valid.
                var w = Math.Max(1, (int)Math.Round(g.Width * scale));
                var h = Math.Max(1, (int)Math.Round(g.Height * scale));
                var bgra = pdf.Render(i, w, h, 0, print: true);
                // Native points to display space, then scaled to pixels; rotation is always 0 here
                // because the raster is rebuilt from the unrotated page, so w / g.Width is the
                // exact pixels-per-point factor.
                var toPx = g.ToDisplay.Scale(w / g.Width);

                var pageMarks = marks.Where(m => m.PageId == pid).ToList();
                var redactRects = new List<PdfRect>();
                var labels = new List<RedactionLabel>();
                foreach (var mark in pageMarks)
                {
                    var fill = mark.Fill ?? Rgb.Black;
                    // Each box grows by 0.75 pt on every side so anti-aliased glyph edges and
                    // pixel rounding leave no readable sliver at the border.
                    var rects = mark.Quads.Select(q => q.Bounds.Expand(0.75)).ToList();  // swallow rounding slivers
                    foreach (var r in rects) FillRect(bgra, w, h, toPx, r, fill);
                    redactRects.AddRange(rects);
                    if (!string.IsNullOrWhiteSpace(mark.OverlayText) && rects.Count > 0)
                    {
                        // The overlay label goes in the largest box of a multi-box mark.
                        var big = rects.OrderByDescending(r => r.Width * r.Height).First();
                        // display-space bounding box of the redaction, with the overlay text
                        var pts = new[] { g.ToDisplay.Apply(big.X1, big.Y1), g.ToDisplay.Apply(big.X2, big.Y2),
                                          g.ToDisplay.Apply(big.X1, big.Y2), g.ToDisplay.Apply(big.X2, big.Y1) };
                        var minX = pts.Min(p => p.X); var maxX = pts.Max(p => p.X);
                        // Display y grows upward here; subtracting from the height gives a
                        // top-left origin for the label.
                        var disTop = g.Height - pts.Max(p => p.Y); var disBottom = g.Height - pts.Min(p => p.Y);
                        labels.Add(new RedactionLabel(mark.OverlayText!, minX, disTop, maxX - minX, disBottom - disTop, Redaction.TextColorFor(fill)));
                    }
                }

                var pt = pdf.GetText(i);
                foreach (var m in pageMarks)
                {
                    var rs = m.Quads.Select(q => q.Bounds).ToList();
                    // A single box covering at least 90% of the page area counts as a whole-page
                    // mark, and its log entry records no text at all.
                    var whole = rs.Count == 1 && rs[0].Width * rs[0].Height >= g.Width * g.Height * 0.9;
                    log.Add(new RedactionLogEntry(i + 1,
                        whole ? RedactionKind.Page : CoveredText(pt, rs).Length > 0 ? RedactionKind.Text : RedactionKind.Area,
                        m.OverlayText, m.Author, ts, whole ? "" : CoveredText(pt, rs)));   // whole-page = nothing read
                }
                // Surviving text is tested against the expanded rects with a further 1 pt margin,
                // so a glyph touching a box is dropped rather than kept as invisible text.
                var invisible = SurvivingText(pt, redactRects, g);

                pages.Add(new RasterPage { Index = i, Width = g.Width, Height = g.Height,
                    PixelWidth = w, PixelHeight = h, Bgra = bgra, Text = invisible, Labels = labels });
            }
            progress?.Report((marked.Count, marked.Count));
        }
        var newBytes = PdfEngine.ReplacePagesWithImages(bytes, pages, options.Sanitize);
        // The rebuilt bytes become a new source with fresh page ids; nothing in the session
        // changes until CommitRedactions, so a caller can discard the result.
        return new RedactionResult { Fresh = AddSource(newBytes, Name), PageCount = marked.Count, Log = log };
    }

    public void CommitRedactions(RedactionResult result)
    {
        var fresh = result.Fresh;
        var origin = FilePath;
        Commit(ChangeKind.Pages, () => {
            // Primary moves to the redacted source, which also makes Fields re-read its form from
            // the new bytes.
            Primary = fresh.Pages[0].Src;
            Pages = fresh.Pages;
            Annots = fresh.Annots;
            Redacted = true;
            // The log is appended, not replaced, so repeated redaction passes keep earlier
            // entries, and Undo restores the previous log from the snapshot.
            RedactionLog = [.. RedactionLog, .. result.Log];
            FieldValues = new();    // field values were consumed into the (flattened) redaction render
            SelectedAnnotId = null;
            SelectedPages.Clear();
        });
        // Set after Commit so the origin reflects the path before this redaction; only MarkSaved
        // clears it.
        RedactOrigin = origin;  // after Commit (which clears Suggested/Origin only inside MarkSaved)
    }

    // --- internals for redaction -------------------------------------------

    /// <summary>Text (if any) of characters whose box center lies within a redaction rect.</summary>
    public static string CoveredText(PageText pt, List<PdfRect> rects)
    {
        var sb = new StringBuilder();
        foreach (var ch in pt.Chars)
        {
            if (ch.Generated)
            {
                // A synthetic break from Pdfium is not evidence that the redacted area contained space.
                // Emit at most one separator, and only between surviving adjacent glyphs.
                if (sb.Length > 0 && sb[^1] != ' ') sb.Append(' ');
                continue;
            }
            var cx = (ch.Box.X1 + ch.Box.X2) / 2; var cy = (ch.Box.Y1 + ch.Box.Y2) / 2;
            // A character counts as covered when its box center lies inside any rect; uncovered
            // characters become one space so words from separate boxes stay apart.
            if (rects.Any(r => r.Contains(cx, cy))) sb.Append(ch.Value);
            else if (sb.Length > 0 && sb[^1] != ' ') sb.Append(' ');
        }
        return Regex.Replace(sb.ToString(), @"\s+", " ").Trim();
    }

    private static void FillRect(byte[] bgra, int w, int h, Affine toPx, PdfRect r, Rgb c)
    {
        var pts = new[] { toPx.Apply(r.X1, r.Y1), toPx.Apply(r.X2, r.Y1), toPx.Apply(r.X1, r.Y2), toPx.Apply(r.X2, r.Y2) };
        var x1 = Math.Max(0, (int)Math.Floor(pts.Min(p => p.X)));
        var x2 = Math.Min(w, (int)Math.Ceiling(pts.Max(p => p.X)));
        var y1 = Math.Max(0, (int)Math.Floor(pts.Min(p => p.Y)));
        var y2 = Math.Min(h, (int)Math.Ceiling(pts.Max(p => p.Y)));
        // Rgb channels are 0..1, scaled to bytes; pixels are written in B, G, R, A order with full
        // alpha.
        byte br = (byte)Math.Round(c.R * 255), bgc = (byte)Math.Round(c.G * 255), bb = (byte)Math.Round(c.B * 255);
        for (var y = y1; y < y2; y++)
        {
            var off = y * w * 4;
            for (var x = x1; x < x2; x++)
            {
                var p = off + x * 4;
                bgra[p] = bb; bgra[p + 1] = bgc; bgra[p + 2] = br; bgra[p + 3] = 255;
            }
        }
    }

    /// <summary>
    /// Surviving text (not under any redaction) as invisible runs in top-left-origin coordinates.
    /// Consecutive characters with the same angle and size on one baseline are merged into runs
    /// so find/selection keep working.
    /// </summary>
    public static List<InvisibleText> SurvivingText(PageText pt, List<PdfRect> redactions, PageGeometry g, double margin = 1.0)
    {
        bool Hit(PdfChar ch) => redactions.Any(r => ch.Box.Intersects(r, margin));
        var outRuns = new List<InvisibleText>();
        var cs = pt.Chars;
        var i = 0;
        while (i < cs.Count)
        {
            var c = cs[i];
            // Generated, zero-width, covered and non-space whitespace characters start no run; a
            // plain space is allowed so words stay separated inside one run.
            if (c.Generated || c.Box.Width <= 0 || (string.IsNullOrWhiteSpace(c.Value) && c.Value != " ") || Hit(c)) { i++; continue; }
            var start = i; var j = i + 1;
            while (j < cs.Count)
            {
                var n = cs[j];
                if (n.Generated) break;
                if (n.Box.Width <= 0 || Hit(n) || Math.Abs(n.Angle - c.Angle) > 0.01 || Math.Abs(n.FontSize - c.FontSize) > 0.5) break;
                // distance of the glyph origin from the run's baseline
                double dx = n.OriginX - c.OriginX, dy = n.OriginY - c.OriginY;
                // Perpendicular offset of the next origin from the first glyph's baseline; more
                // than 30% of the glyph height (minimum 1 pt) starts a new line.
                double proj = -dx * Math.Sin(c.Angle) + dy * Math.Cos(c.Angle);
                if (Math.Abs(proj) > Math.Max(1, c.Box.Height * 0.3)) break;
                j++;
            }
            var run = cs.Skip(start).Take(j - start).ToList();
            var str = string.Concat(run.Select(x => x.Value)).TrimEnd();
            if (str.Trim().Length > 0) outRuns.Add(ToInvisible(run, str, g));
            i = j;
        }
        return outRuns;
    }

    private static InvisibleText ToInvisible(List<PdfChar> run, string str, PageGeometry g)
    {
        // native point → display coords with a top-left origin
        (double X, double Y) Invert(double x, double y)
        {
            var (dx, dy) = g.ToDisplay.Apply(x, y);
            return (dx, g.Height - dy);
        }

        var first = run[0]; var last = run[^1];
        var rad = first.Angle;
        double cos = Math.Cos(rad), sin = Math.Sin(rad);
        // run length along the text direction (to the end of the last glyph)
        double lenAlong = 0;
        foreach (var (x, y) in new[] { (last.Box.X1, last.Box.Y1), (last.Box.X2, last.Box.Y1), (last.Box.X1, last.Box.Y2), (last.Box.X2, last.Box.Y2) })
            lenAlong = Math.Max(lenAlong, (x - first.OriginX) * cos + (y - first.OriginY) * sin);
        var size = Math.Abs(cos) > Math.Abs(sin) ? first.Box.Height : first.Box.Width;
        // Divides by 1.16 to estimate the em size from the ascent-plus-descent box.
        size /= 1.16; // box height includes ascent+descent
        // The reported font size is kept only when it is over 1.5 and within 50% of the box
        // estimate; otherwise the estimate is used.
        var fontSize = first.FontSize > 1.5 && Math.Abs(first.FontSize - size) < size * 0.5
            ? first.FontSize : size;
        var origin = Invert(first.OriginX, first.OriginY);
        var end = Invert(first.OriginX + cos * lenAlong, first.OriginY + sin * lenAlong);
        var top = Invert(first.OriginX - sin * fontSize, first.OriginY + cos * fontSize);
        double height = Math.Sqrt(Math.Pow(top.X - origin.X, 2) + Math.Pow(top.Y - origin.Y, 2));
        double length = Math.Sqrt(Math.Pow(end.X - origin.X, 2) + Math.Pow(end.Y - origin.Y, 2));
        double angle = Math.Atan2(end.Y - origin.Y, end.X - origin.X) * 180 / Math.PI;
        return new InvisibleText(str, origin.X, origin.Y, height, length, angle);
    }

    public void Dispose()
    {
        // Disposes every PDFium handle, including sources no longer referenced by any page; the
        // session must not be used afterwards.
        foreach (var s in Sources.Values) s.Pdf.Dispose();
        Changed = null;
    }
}
