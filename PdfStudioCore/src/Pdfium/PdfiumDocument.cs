using System.Runtime.InteropServices;
using System.Text;

namespace PdfStudio.Core.Pdfium;

/// <summary>Ett tecken på sidan: tecknet, dess teckenruta i sidkoordinater, baslinjens ursprung,
/// textstorleken, vinkeln och om PDFium har genererat tecknet.</summary>
public readonly record struct PdfChar(
    string Value, PdfRect Box, double OriginX, double OriginY, double FontSize, double Angle, bool Generated);

/// <summary>Sidans text som läsordningens teckenlista. <see cref="Text"/> och <see cref="Chars"/> hör ihop:
/// varje tecken i <c>Chars</c> bidrar med sitt <c>Value</c> till <c>Text</c>, så ett textindex kan
/// översättas till ett teckenindex.</summary>
public sealed class PageText(IReadOnlyList<PdfChar> chars) {
    /// <summary>
    /// Text and the index map are built from the same pass over chars, so text index k always maps
    /// to the char that produced it; a surrogate pair maps both UTF-16 units to one char.
    /// </summary>
    public string Text { get; } = Build(chars).text;
    public IReadOnlyList<PdfChar> Chars { get; } = chars;
    private readonly int[] _textToChar = Build(chars).idx;

    private static (string text, int[] idx) Build(IReadOnlyList<PdfChar> chars) {
        var sb = new StringBuilder();
        var idx = new List<int>();
        for (var i = 0; i < chars.Count; i++) {
            sb.Append(chars[i].Value);
            // One entry per UTF-16 unit, so a char with an empty Value adds nothing and is
            // unreachable by text index.
            for (var k = 0; k < chars[i].Value.Length; k++) idx.Add(i);
        }
        return (sb.ToString(), idx.ToArray());
    }

    /// <summary>
    /// Out-of-range text indices are clamped; with no text every index maps to char 0.
    /// </summary>
    public int CharIndexFromText(int textIndex) =>
        _textToChar.Length == 0 ? 0 : _textToChar[Math.Clamp(textIndex, 0, _textToChar.Length - 1)];

    /// <summary>
    /// End is exclusive in both spaces: text range 3..7 maps to the char of unit 3 through one past
    /// the char of unit 6. An empty or inverted range yields (0, 0).
    /// </summary>
    public (int Start, int End) CharRange(int textStart, int textEnd) =>
        textEnd <= textStart ? (0, 0) : (CharIndexFromText(textStart), CharIndexFromText(textEnd - 1) + 1);

    /// <summary>Teckenintervallet som sträng. CRLF normaliseras till LF.</summary>
    public string GetText(int charStart, int charEnd) {
        var sb = new StringBuilder();
        for (var i = Math.Max(0, charStart); i < Math.Min(Chars.Count, charEnd); i++) sb.Append(Chars[i].Value);
        return sb.ToString().Replace("\r\n", "\n");
    }

    /// <summary>Markeringsrektanglarna för ett teckenintervall: på varandra följande tecken med samma
    /// vinkel, tydlig överlappning och litet glapp slås ihop till en rektangel. Genererade tecken och
    /// tecken utan ruta hoppas över.</summary>
    public List<PdfRect> RectsForRange(int start, int end, double pad = 0.5) {
        var rects = new List<PdfRect>();
        PdfRect? run = null;
        PdfChar? prev = null;
        for (var i = Math.Max(0, start); i < Math.Min(Chars.Count, end); i++) {
            var c = Chars[i];
            // Chars with a zero-area box would stretch a run to the page origin, so they are
            // skipped without breaking the run.
            if (c.Generated || (c.Box.Width <= 0 && c.Box.Height <= 0)) continue;
            // A char joins the run only with nearly the same angle, more than half the smaller
            // height in overlap, and a gap under 1.5 font sizes (minimum 4 points, so 6 points for
            // tiny text).
            var sameBand = run != null && prev != null
                && Math.Abs(prev.Value.Angle - c.Angle) < 0.01
                && OverlapAcrossLine(run.Value, c.Box, c.Angle) > Math.Min(run.Value.Height, c.Box.Height) * 0.5
                && c.Box.X1 - run.Value.X2 < Math.Max(c.FontSize, 4) * 1.5;
            // prev tracks the last merged char only for its angle; the overlap test uses the whole
            // run.
            if (sameBand) run = run!.Value.Union(c.Box);
            else {
                if (run != null) rects.Add(run.Value.Expand(pad));
                run = c.Box;
            }
            prev = c;
        }
        if (run != null) rects.Add(run.Value.Expand(pad));
        return rects;
    }

    /// <summary>Överlappet mellan två rutor tvärs över textraden som vinkeln (radianer) anger.</summary>
    private static double OverlapAcrossLine(PdfRect a, PdfRect b, double angle) {
        // Rotated text, whose lines run vertically, is measured across x, so it merges too; a line
        // below a run never merges with it just because it lies under it.
        var vertical = Math.Min(a.Y2, b.Y2) - Math.Max(a.Y1, b.Y1);
        var horizontal = Math.Min(a.X2, b.X2) - Math.Max(a.X1, b.X1);
        return Math.Abs(Math.Sin(angle)) > Math.Sqrt(0.5) ? horizontal : vertical;
    }

    /// <summary>Index för tecknet vars ruta ligger närmast punkten, eller −1 om det inte finns något inom
    /// <paramref name="tolerance"/>. Genererade tecken hoppas över.</summary>
    public int CharAt(double x, double y, double tolerance = 6) {
        var best = -1;
        var bestDist = double.MaxValue;
        for (var i = 0; i < Chars.Count; i++) {
            var c = Chars[i];
            if (c.Generated) continue;
            var b = c.Box;
            // Distance is zero inside the box, so any char containing the point wins at once over
            // neighbours.
            var dx = x < b.X1 ? b.X1 - x : x > b.X2 ? x - b.X2 : 0;
            var dy = y < b.Y1 ? b.Y1 - y : y > b.Y2 ? y - b.Y2 : 0;
            var d = dx * dx + dy * dy * 4;   // rader är smala; ett lodrätt glapp ska inte rädda muspekaren
            if (d < bestDist) { bestDist = d; best = i; }
        }
        // Tolerance is compared squared: 6 points allows a squared distance of 36.
        return bestDist <= tolerance * tolerance ? best : -1;
    }

    /// <summary>True om punkten faller inuti ett riktigt tecken (inte bara intill).</summary>
    public bool IsOnText(double x, double y) => CharAt(x, y, tolerance: 1.5) >= 0;
}

/// <summary>Äger ett PDFium-dokument. Alla anrop låser på det delade <see cref="Native.Sync"/>.
/// Sidtexten cachas per sida hos ägaren.</summary>
public sealed class PdfiumDocument : IDisposable {
    /// <summary>Antal sidor i dokumentet.</summary>
    public int PageCount { get; }
    private nint _doc, _data, _form, _formInfo;
    private readonly Dictionary<int, PageText> _textCache = new();

    /// <summary>
    /// Must be called inside Native.Sync; Open holds the lock.
    /// </summary>
    private unsafe PdfiumDocument(nint doc, nint data) {
        _doc = doc;
        _data = data;
        PageCount = Native.FPDF_GetPageCount(doc);
        // The form-fill info block is zeroed so every callback slot is null; only the version
        // field is set.
        _formInfo = Marshal.AllocHGlobal(512);
        new Span<byte>((void*)_formInfo, 512).Clear();
        Marshal.WriteInt32(_formInfo, 1); // version 1
        _form = Native.FPDFDOC_InitFormFillEnvironment(doc, _formInfo);
    }

    /// <summary>Laddar ett PDF-dokument från minnet.</summary>
    /// <param name="bytes">Kompletta PDF-byte.</param>
    /// <param name="password">Lösenord för krypterade dokument; utelämnas det prövas utan lösenord.</param>
    /// <returns>Ett ägt dokumenthandtag som måste <see cref="Dispose"/>-as.</returns>
    public static PdfiumDocument Open(byte[] bytes, string? password = null) {
        Native.EnsureInitialized();
        lock (Native.Sync) {
            // PDFium reads from this buffer for the document's whole life, so it is copied to
            // unmanaged memory and freed only in Dispose or on load failure.
            var data = Marshal.AllocHGlobal(bytes.Length);
            Marshal.Copy(bytes, 0, data, bytes.Length);
            var doc = Native.FPDF_LoadMemDocument64(data, (nuint)bytes.Length, password);
            if (doc == 0) {
                var err = Native.FPDF_GetLastError();
                Marshal.FreeHGlobal(data);
                // The flag tells the caller whether a password was tried, so a wrong password can
                // be told apart from a missing one.
                if (err == Native.FPDF_ERR_PASSWORD) throw new PdfPasswordException(password != null);
                var msg = err switch {
                    Native.FPDF_ERR_FILE => "Filen hittades inte",
                    Native.FPDF_ERR_FORMAT => "Filen är inte en giltig PDF",
                    Native.FPDF_ERR_PAGE => "Sidan hittades inte",
                    _ => $"PDFium-fel {err}"
                };
                throw new PdfOpenException(msg);
            }
            return new PdfiumDocument(doc, data);
        }
    }

    /// <summary>Dokumentets bokmärkesträd i aktuell ordning.</summary>
    /// <returns>Tomt träd om dokumentet saknar bokmärken.</returns>
    public List<Bookmark> GetBookmarks() {
        lock (Native.Sync) {
            // Visited nodes stop cyclic outlines; with the depth limit of 20 and 5000 siblings per
            // level this bounds the walk on malformed files.
            var seen = new HashSet<nint>();
            List<Bookmark> Read(nint parent, int depth) {
                var list = new List<Bookmark>();
                if (depth > 20) return list;
                var node = Native.FPDFBookmark_GetFirstChild(_doc, parent);
                while (node != 0 && seen.Add(node) && list.Count < 5000) {
                    var title = "";
                    var len = Native.FPDFBookmark_GetTitle(node, 0, 0);
                    // Length is in bytes including the two-byte UTF-16 terminator, so 2 or less
                    // means an empty title.
                    if (len > 2) {
                        var buf = Marshal.AllocHGlobal((int)len);
                        try { Native.FPDFBookmark_GetTitle(node, buf, len); title = Marshal.PtrToStringUni(buf) ?? ""; }
                        finally { Marshal.FreeHGlobal(buf); }
                    }
                    var dest = Native.FPDFBookmark_GetDest(_doc, node);
                    // Bookmarks with no direct destination may jump through a GoTo action instead;
                    // page stays -1 when neither gives one.
                    if (dest == 0) {
                        var action = Native.FPDFBookmark_GetAction(node);
                        if (action != 0) dest = Native.FPDFAction_GetDest(_doc, action);
                    }
                    var page = dest != 0 ? Native.FPDFDest_GetDestPageIndex(_doc, dest) : -1;
                    list.Add(new Bookmark(title.Trim(), page, Read(node, depth + 1)));
                    node = Native.FPDFBookmark_GetNextSibling(_doc, node);
                }
                return list;
            }
            return _doc != 0 ? Read(0, 0) : [];
        }
    }

    /// <summary>Dokumentmetadatafält i UTF-16.</summary>
    /// <param name="tag">PDF-metadatanyckel, till exempel <c>Title</c> eller <c>Author</c>.</param>
    public string GetMeta(string tag) {
        lock (Native.Sync) {
            var len = Native.FPDF_GetMetaText(_doc, tag, 0, 0);
            // Same byte count with terminator as bookmark titles; 2 or less means the field is
            // empty or absent.
            if (len <= 2) return "";
            var buf = Marshal.AllocHGlobal((int)len);
            try { Native.FPDF_GetMetaText(_doc, tag, buf, len); return Marshal.PtrToStringUni(buf) ?? ""; }
            finally { Marshal.FreeHGlobal(buf); }
        }
    }

    /// <summary>Laddar en sida inom det delade dokumentlåset med garanterad stängning.</summary>
    /// <typeparam name="T">Funktionens returtyp.</typeparam>
    /// <param name="index">0-baserat sidindex.</param>
    /// <param name="fn">Läsning/render som bara får använda det laddade sidhandtaget under anropet.</param>
    /// <returns>Funktionens resultat.</returns>
    private T WithPage<T>(int index, Func<nint, T> fn) {
        lock (Native.Sync) {
            // Checked under the lock so Dispose cannot run between the check and the page load.
            if (_doc == 0) throw new ObjectDisposedException(nameof(PdfiumDocument));
            var page = Native.FPDF_LoadPage(_doc, index);
            if (page == 0) throw new PdfOpenException($"Sidan {index + 1} kunde inte läsas");
            try { return fn(page); }
            finally { Native.FPDF_ClosePage(page); }
        }
    }

    /// <summary>Räknar ut sidans geometri och transform från sidkoordinater till visade punkter.</summary>
    /// <param name="index">0-baserat sidindex.</param>
    /// <param name="extraRotation">Visningsrotation i grader; avrundas till kvartsvarv.</param>
    /// <returns>Geometri och transform i visade punkter.</returns>
    public PageGeometry GetGeometry(int index, int extraRotation = 0) {
        // Rotation is truncated to whole quarter turns and brought into 0..3, so -90 becomes 3 and
        // 450 becomes 1.
        var q = ((extraRotation / 90) % 4 + 4) % 4;
        return WithPage(index, page => {
            var pw = Native.FPDF_GetPageWidthF(page);
            var ph = Native.FPDF_GetPageHeightF(page);
            var rot = Native.FPDFPage_GetRotation(page) * 90;
            // An odd quarter turn swaps the displayed width and height.
            var dw = (q % 2 == 1 ? ph : pw);
            var dh = (q % 2 == 1 ? pw : ph);
            // Affin-koefficienter genom att mäta FPDF_PageToDevice på origo och 100 punkter längs varje axel, i 0,001-punktsupplösning
            const double S = 1000d;
            // FPDF_PageToDevice works in integer device pixels, so a 1000x scale keeps 0.001-point
            // precision: a 612-point width becomes 612000.
            var iW = (int)Math.Round(dw * S);
            var iH = (int)Math.Round(dh * S);
            Native.FPDF_PageToDevice(page, 0, 0, iW, iH, q, 0, 0, out var x0, out var y0);
            Native.FPDF_PageToDevice(page, 0, 0, iW, iH, q, 100, 0, out var x1, out var y1);
            Native.FPDF_PageToDevice(page, 0, 0, iW, iH, q, 0, 100, out var x2, out var y2);
            // Each column is the device offset for 100 page points along one axis, divided back by
            // S*100 to get display points per page point.
            var t = new Affine((x1 - x0) / (S * 100), (y1 - y0) / (S * 100),
                (x2 - x0) / (S * 100), (y2 - y0) / (S * 100), x0 / S, y0 / S);
            return new PageGeometry { Width = dw, Height = dh, PageRotation = rot, ExtraQuarterTurns = q, ToDisplay = t };
        });
    }

    /// <summary>Renderar en sida till BGRA med opak vit bakgrund. <paramref name="extraRotation"/> är den
    /// kombinerade visningsrotationen i grader.</summary>
    /// <param name="index">0-baserat sidindex.</param>
    /// <param name="widthPx">Bitmapens bredd i pixlar, lägst 1.</param>
    /// <param name="heightPx">Bitmapens höjd i pixlar, lägst 1.</param>
    /// <param name="extraRotation">Visningsrotation i grader.</param>
    /// <param name="print">True använder utskriftsläget i PDFium.</param>
    /// <param name="annotations">True renderar annotationer och formulärfält.</param>
    /// <returns>BGRA-buffert med stride <c>widthPx * 4</c>.</returns>
    public byte[] Render(int index, int widthPx, int heightPx, int extraRotation = 0, bool print = false, bool annotations = true) {
        var q = ((extraRotation / 90) % 4 + 4) % 4;
        widthPx = Math.Max(1, widthPx);
        heightPx = Math.Max(1, heightPx);
        // The pinned managed buffer is shared with PDFium as the bitmap store, so the result needs
        // no copy; it stays pinned until rendering is done.
        var pixels = new byte[widthPx * heightPx * 4];
        var pin = GCHandle.Alloc(pixels, GCHandleType.Pinned);
        try {
            WithPage(index, page => {
                var bmp = Native.FPDFBitmap_CreateEx(widthPx, heightPx, Native.FPDFBitmap_BGRA,
                    pin.AddrOfPinnedObject(), widthPx * 4);
                try {
                    // All-ones fills opaque white in BGRA before drawing.
                    Native.FPDFBitmap_FillRect(bmp, 0, 0, widthPx, heightPx, unchecked((uint)-1));
                    var flags = (annotations ? Native.FPDF_ANNOT : 0) | (print ? Native.FPDF_PRINTING : Native.FPDF_LCD_TEXT);
                    Native.FPDF_RenderPageBitmap(bmp, page, 0, 0, widthPx, heightPx, q, flags);
                    if (annotations && _form != 0) {
                        // Form fields are drawn in a second pass over the page image and need the
                        // page registered with the form environment for just this call.
                        Native.FORM_OnAfterLoadPage(page, _form);
                        Native.FPDF_FFLDraw(_form, bmp, page, 0, 0, widthPx, heightPx, q, flags);
                        Native.FORM_OnBeforeClosePage(page, _form);
                    }
                } finally { Native.FPDFBitmap_Destroy(bmp); }
                return 0;
            });
        } finally { pin.Free(); }
        return pixels;
    }

    /// <summary>Sidans teckenlista i PDFiums läsordning; resultatet cachas per index.
    /// Tecknets <c>Value</c> kan avvika från rå Unicode för surrogater, icketecken och U+0002.</summary>
    /// <param name="index">0-baserat sidindex.</param>
    /// <returns>Sidtext vars <c>Chars[i]</c> matchar PDFiums teckenindex i samma ordning.</returns>
    public PageText GetText(int index) {
        // The cache is read and written under the lock, but extraction runs between them, so two
        // threads may both build the same page; the last write wins.
        lock (Native.Sync) { if (_textCache.TryGetValue(index, out var c)) return c; }
        var pt = WithPage(index, page => {
            var tp = Native.FPDFText_LoadPage(page);
            var chars = new List<PdfChar>();
            // A page whose text cannot load gives empty text and is still cached.
            if (tp == 0) return new PageText(chars);
            try {
                var n = Native.FPDFText_CountChars(tp);
                for (var i = 0; i < n; i++) {
                    var u = Native.FPDFText_GetUnicode(tp, i);
                    // Code point 0 becomes an empty Value, which adds no text but keeps the char
                    // indices aligned with PDFium.
                    var v = u == 0 ? "" : u <= 0xFFFF ? ((char)u).ToString() : char.ConvertFromUtf32((int)u);
                    // Ensamma surrogater och icketecknen U+FFFE/U+FFFF blir mellanslag.
                    if (u is >= 0xD800 and <= 0xDFFF or 0xFFFE or 0xFFFF) v = " ";
                    if (u == 0x2) v = "-"; // U+0002 blir bindestreck
                    var gen = Native.FPDFText_IsGenerated(tp, i) == 1;
                    // Den lösa teckenrutan i första hand; saknar den bredd används den snäva rutan.
                    PdfRect box = default;
                    if (Native.FPDFText_GetLooseCharBox(tp, i, out var lb) != 0)
                        box = PdfRect.FromPoints(lb.Left, lb.Bottom, lb.Right, lb.Top);
                    if (box.Width <= 0 && Native.FPDFText_GetCharBox(tp, i, out var l, out var r, out var b, out var t) != 0)
                        box = PdfRect.FromPoints(l, b, r, t);
                    Native.FPDFText_GetCharOrigin(tp, i, out var ox, out var oy);
                    var size = Native.FPDFText_GetFontSize(tp, i);
                    var angle = Native.FPDFText_GetCharAngle(tp, i);
                    // Negative angles, which PDFium reports on failure, are treated as 0 so
                    // merging still compares them.
                    if (angle < 0) angle = 0;
                    chars.Add(new PdfChar(v, box, ox, oy, size, angle, gen));
                }
            } finally { Native.FPDFText_ClosePage(tp); }
            return new PageText(chars);
        });
        lock (Native.Sync) _textCache[index] = pt;
        return pt;
    }

    /// <summary>Stänger formulärmiljön, dokumentet och dokumentbufferten i den ordning PDFium kräver.</summary>
    public void Dispose() {
        lock (Native.Sync) {
            // The form environment must close before the document, and the byte buffer only after
            // the document is closed.
            if (_form != 0) { Native.FPDFDOC_ExitFormFillEnvironment(_form); _form = 0; }
            if (_formInfo != 0) { Marshal.FreeHGlobal(_formInfo); _formInfo = 0; }
            if (_doc != 0) { Native.FPDF_CloseDocument(_doc); _doc = 0; }
            if (_data != 0) { Marshal.FreeHGlobal(_data); _data = 0; }
        }
    }
}
