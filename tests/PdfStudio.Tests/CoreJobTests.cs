/*
 * Exercises the document session end to end: opening, geometry and rendering, password protection,
 * search, annotations, redaction, page editing, merging, decorations, form fields, OCR text and
 * undo. Most tests build input with TestPdf.Make, change the session inside Commit, then call
 * BuildBytesForSave and reopen the bytes to prove the change survives the round trip. FormPdf
 * builds a two-field AcroForm directly with PDFsharp for the form test.
 */
using PdfStudio.Core;
using PdfStudio.Core.Pdfium;
using PdfStudio.Core.Writing;

namespace PdfStudio.Tests;

public class CoreJobTests
{
    [Fact]
    public void OpenReadsPagesGeometryTextAndRenders()
    {
        // TestPdf.Make produces A4 pages of 595×842 points, which the geometry asserts below rely
        // on.
        using var s = TestPdf.Open(TestPdf.Make("Första sidan", "Andra sidan"));
        Assert.Equal(2, s.Pages.Count);
        var g = s.Geometry(s.Pages[0]);
        Assert.Equal(595, g.Width, 1);
        Assert.Equal(842, g.Height, 1);
        Assert.Contains("Andra sidan", s.Text(s.Pages[1]).Text);
        // RenderPage returns 4 bytes per pixel, so a 60×84 render is 20160 bytes; the first ten
        // pixels must come back fully opaque.
        var px = s.RenderPage(s.Pages[0], 60, 84);
        Assert.Equal(60 * 84 * 4, px.Length);
        Assert.All(px.Chunk(4).Take(10), p => Assert.Equal(255, p[3]));
    }

    [Fact]
    public void RotatedPageMapsBackThroughFromDisplay()
    {
        using var s = TestPdf.Open(TestPdf.Make("x"));
        // Rotation is set without Commit, and Geometry picks it up at once: at 90° the display
        // width becomes the portrait height, 842.
        s.Pages[0].Rotation = 90;
        var g = s.Geometry(s.Pages[0]);
        Assert.Equal(842, g.Width, 1);
        // ToDisplay and FromDisplay must be inverses, so a point sent through both returns to
        // (100, 200) within two decimals.
        var (dx, dy) = g.ToDisplay.Apply(100, 200);
        var (x, y) = g.FromDisplay.Apply(dx, dy);
        Assert.Equal(100, x, 2);
        Assert.Equal(200, y, 2);
        // FullPageRect stays in unrotated page space even while the page is displayed rotated.
        Assert.Equal(s.FullPageRect(s.Pages[0]), new PdfRect(0, 0, 595, 842));
    }

    [Fact]
    public void ProtectionRequiresPasswordAndOpensWithIt()
    {
        // With only an owner password and editing disallowed, the file opens without a password
        // but the session is read-only.
        var restricted = PdfEngine.Protect(TestPdf.Make("Hemligt"), new Protection { OwnerPassword = "ägare", AllowEdit = false });
        using (var ro = TestPdf.Open(restricted)) Assert.True(ro.ReadOnly);
        // The user password opens the file, but the editing restriction still makes the session
        // read-only.
        var userOnly = PdfEngine.Protect(TestPdf.Make("Hemligt"), new Protection { UserPassword = "abc123", AllowEdit = false });
        using (var ro = TestPdf.Open(userOnly, "abc123")) Assert.True(ro.ReadOnly);
        var bytes = PdfEngine.Protect(TestPdf.Make("Hemligt"), new Protection { UserPassword = "abc123" });
        // No password reports WrongPassword false while a wrong one reports true, so callers can
        // tell "ask" from "ask again".
        Assert.False(Assert.Throws<PdfPasswordException>(() => TestPdf.Open(bytes)).WrongPassword);
        Assert.True(Assert.Throws<PdfPasswordException>(() => TestPdf.Open(bytes, "fel")).WrongPassword);
        using var s = TestPdf.Open(bytes, "abc123");
        Assert.False(s.ReadOnly);
        Assert.Contains("Hemligt", s.Text(s.Pages[0]).Text);
    }

    [Fact]
    public void SearchFindsEveryOccurrenceWithRectangles()
    {
        // Search ignores case by default: page 0 has two hits, page 1 none and page 2 one
        // ("Avtal"), giving page indices 0, 0, 2.
        using var s = TestPdf.Open(TestPdf.Make("avtal och avtal\nannat", "inget", "Avtal"));
        var hits = s.Search(t => Patterns.FindText(t, "avtal"));
        Assert.Equal([0, 0, 2], hits.Select(h => h.PageIndex));
        Assert.All(hits, h => Assert.NotEmpty(h.Rects));
        // Both hits on page 0 lie on the first line, so the second starts (X1) to the right of
        // where the first ends (X2).
        Assert.True(hits[1].Rects[0].X1 > hits[0].Rects[0].X2);
        var twoLines = s.Text(s.Pages[0]);
        // A range spanning all characters of the two-line page yields one rectangle per line.
        Assert.Equal(2, twoLines.RectsForRange(0, twoLines.Chars.Count).Count);
    }

    [Fact]
    public void ExportedAnnotationsComeBackOnReopening()
    {
        using var s = TestPdf.Open(TestPdf.Make("Markera här"));
        var pid = s.Pages[0].Id;
        // The four markup types share this quad, a rectangle near the top of the page, while the
        // remaining types use Rect, Paths or Image.
        var quad = Quad.FromRect(new PdfRect(72, 720, 150, 740));
        var types = new[] { AnnotType.Highlight, AnnotType.Underline, AnnotType.StrikeOut, AnnotType.Redact };
        s.Commit(ChangeKind.Annots, () => {
            foreach (var t in types) s.Annots.Add(new Annot { PageId = pid, Type = t, Quads = [quad] });
            s.Annots.Add(new Annot { PageId = pid, Type = AnnotType.Note, Rect = new PdfRect(300, 300, 322, 322), Contents = "Notis" });
            s.Annots.Add(new Annot { PageId = pid, Type = AnnotType.FreeText, Rect = new PdfRect(72, 500, 272, 540), Contents = "Fri text" });
            s.Annots.Add(new Annot { PageId = pid, Type = AnnotType.Ink, Paths = [[100, 100, 150, 160, 200, 120]] });
            s.Annots.Add(new Annot { PageId = pid, Type = AnnotType.Rect, Rect = new PdfRect(50, 50, 90, 90) });
            s.Annots.Add(new Annot { PageId = pid, Type = AnnotType.Ellipse, Rect = new PdfRect(400, 50, 480, 90) });
            s.Annots.Add(new Annot { PageId = pid, Type = AnnotType.Line, Arrow = true, Paths = [[300, 400, 400, 450]] });
            s.Annots.Add(new Annot { PageId = pid, Type = AnnotType.Stamp, Rect = new PdfRect(300, 600, 450, 650), Contents = "GODKÄND" });
            // The signature image is 4×2 pixels, so it needs 4 × 2 × 4 = 32 BGRA bytes.
            s.Annots.Add(new Annot { PageId = pid, Type = AnnotType.Signature, Rect = new PdfRect(300, 200, 400, 250),
                Image = new SignatureImage(4, 2, [.. Enumerable.Repeat((byte)40, 32)]) });
        });
        using var back = TestPdf.Open(s.BuildBytesForSave());
        var got = back.Annots.Select(a => a.Type).Order().ToList();
        // Sorted type lists are compared, so the order annotations come back in after saving does
        // not matter.
        Assert.Equal(s.Annots.Select(a => a.Type).Order().ToList(), got);
        Assert.Equal("Notis", back.Annots.Single(a => a.Type == AnnotType.Note).Contents);
        Assert.True(back.Annots.Single(a => a.Type == AnnotType.Line).Arrow);

        // This half adds a Text annotation with PDFsharp instead of through the session, so the
        // session only reads it and never creates it.
        var doc = PdfSharp.Pdf.IO.PdfReader.Open(new MemoryStream(TestPdf.Make("Direkt")), PdfSharp.Pdf.IO.PdfDocumentOpenMode.Modify);
        var note = new PdfSharp.Pdf.PdfDictionary(doc);
        note.Elements["/Subtype"] = new PdfSharp.Pdf.PdfName("/Text");
        note.Elements["/Rect"] = new PdfSharp.Pdf.PdfArray(doc, new PdfSharp.Pdf.PdfReal(300), new PdfSharp.Pdf.PdfReal(300), new PdfSharp.Pdf.PdfReal(322), new PdfSharp.Pdf.PdfReal(322));
        doc.Pages[0].Elements["/Annots"] = new PdfSharp.Pdf.PdfArray(doc, note);
        var ms = new MemoryStream();
        doc.Save(ms);
        using var direct = TestPdf.Open(ms.ToArray());
        // After an unrelated page rotation, saving must still write that imported annotation
        // exactly once.
        direct.Commit(ChangeKind.Pages, () => direct.Pages[0].Rotation = 90);
        using var again = TestPdf.Open(direct.BuildBytesForSave());
        Assert.Single(again.Annots);
    }

    [Fact]
    public void AppliedRedactionsRemoveCoveredTextKeepTheRestAndFillTheLog()
    {
        using var s = TestPdf.Open(TestPdf.Make("Namn: Anna Andersson\nStad: Lund"));
        // Returns the number of marks made, here the single occurrence; the third argument
        // reappears as the log entry's label.
        Assert.Equal(1, s.MarkAllOccurrences("Anna Andersson", null, "Sekretess", "Test"));
        // One mark is applied; the Dpi option is given explicitly on every call in these tests.
        Assert.Equal(1, s.ApplyRedactions(new RedactOptions { Dpi = 72 }));
        var text = TestPdf.Text(s.BuildBytesForSave());
        // The covered name disappears from the saved text while the uncovered second line stays.
        Assert.DoesNotContain("Anna", text);
        Assert.Contains("Lund", text);
        var log = Assert.Single(s.RedactionLog);
        // The log stores pages 1-based, so page index 0 is logged as page 1.
        Assert.Equal((1, RedactionKind.Text, "Sekretess"), (log.Page, log.Kind, log.Label));
        Assert.Contains("Anna Andersson", log.Text);
        // Applying redactions consumes the marks, leaving no pending redactions.
        Assert.Equal(0, s.RedactionCount);
    }

    [Fact]
    public void WholePageRedactionIsLoggedAsPageWithoutText()
    {
        using var s = TestPdf.Open(TestPdf.Make("Ett", "Två"));
        // ParsePageRange takes 1-based input and returns 0-based indices, so "2" marks only the
        // second page and one page is reported.
        Assert.Equal(1, s.MarkPagesForRedaction(Redaction.ParsePageRange("2", s.Pages.Count), null, null, "Test"));
        s.ApplyRedactions(new RedactOptions { Dpi = 36 });
        // A whole-page redaction is logged as kind Page with empty text, on 1-based page 2.
        Assert.Equal((2, RedactionKind.Page, ""), (s.RedactionLog[0].Page, s.RedactionLog[0].Kind, s.RedactionLog[0].Text));
        var bytes = s.BuildBytesForSave();
        Assert.Contains("Ett", TestPdf.Text(bytes, 0));
        // Only the redacted second page loses its text; the first keeps it.
        Assert.DoesNotContain("Två", TestPdf.Text(bytes, 1));
    }

    [Fact]
    public void PageEditsComeOutInTheSavedFile()
    {
        using var s = TestPdf.Open(TestPdf.Make("A", "B", "C"));
        // Trace: A B C, A rotated 90, reversed to C B A, index 1 removed to C A, D appended to C A
        // D, blank inserted first to blank C A D.
        s.Commit(ChangeKind.Pages, () => {
            s.Pages[0].Rotation = 90;
            s.Pages.Reverse();                          // C B A
            s.Pages.RemoveAt(1);                        // C A
            s.Pages.AddRange(s.AddSource(TestPdf.Make("D"), "d.pdf").Pages);
            s.Pages.Insert(0, s.AddSource(PdfEngine.BlankPage(300, 400), "blank").Pages[0]);
        });
        var bytes = s.BuildBytesForSave();
        var info = PdfEngine.PageInfo(bytes);
        Assert.Equal(4, info.Count);
        Assert.Equal((300, 400), (info[0].W, info[0].H));
        // A, the page rotated at the start, ends up at index 2, and the rotation follows it there.
        Assert.Equal(90, info[2].Rotation);
        // The blank page carries no text, so its trimmed text is empty.
        Assert.Equal(["", "C", "A", "D"], Enumerable.Range(0, 4).Select(i => TestPdf.Text(bytes, i).Trim()));
    }

    [Fact]
    public void CombinedFilesAreAllSavedWithTheirAnnotations()
    {
        using var second = TestPdf.Open(TestPdf.Make("Två", "Tre"));
        // The note sits on the second document's second page ("Tre").
        second.Commit(ChangeKind.Annots, () => second.Annots.Add(new Annot { PageId = second.Pages[1].Id, Type = AnnotType.Note, Rect = new PdfRect(300, 300, 322, 322), Contents = "Notis" }));
        using var s = TestPdf.Open(TestPdf.Make("Ett"));
        s.Commit(ChangeKind.Pages, () => {
            // AddSource returns the added file's pages and annotations separately, and the caller
            // decides whether to insert each into the session.
            var (pages, annots) = s.AddSource(second.BuildBytesForSave(), "b.pdf");
            s.Pages.AddRange(pages);
            s.Annots.AddRange(annots);
        });
        var bytes = s.BuildBytesForSave();
        Assert.Equal(["Ett", "Två", "Tre"], Enumerable.Range(0, 3).Select(i => TestPdf.Text(bytes, i).Trim()));
        using var back = TestPdf.Open(bytes);
        // Combined order is Ett, Två, Tre, so the note must land on page index 2 of the reopened
        // file.
        Assert.Equal(back.Pages[2].Id, back.Annots.Single().PageId);
    }

    [Fact]
    public void WatermarkAndHeaderFooterAppearInTheOutput()
    {
        using var s = TestPdf.Open(TestPdf.Make("Innehåll", "Mer"));
        // {page} and {pages} are filled in per page, so page index 1 of 2 reads "Sida 2 av 2".
        s.SetDecorations(new Decorations { WatermarkText = "UTKAST", HeaderLeft = "Rubrik", FooterRight = "Sida {page} av {pages}" });
        var bytes = s.BuildBytesForSave();
        // Checking the second page shows the decorations are drawn beyond the first page.
        var text = TestPdf.Text(bytes, 1);
        Assert.Contains("UTKAST", text);
        Assert.Contains("Rubrik", text);
        Assert.Contains("Sida 2 av 2", text);
    }

    [Fact]
    public void FormFieldValueIsInTheSavedFile()
    {
        using var s = TestPdf.Open(FormPdf());
        // Fields come back in /Fields order, with /Tx read as Text and /Ch as Choice.
        Assert.Equal([("namn", FieldKind.Text), ("land", FieldKind.Choice)], s.Fields.Select(f => (f.Name, f.Kind)));
        // Options are the export values, the first element of each /Opt pair, not the display
        // names.
        Assert.Equal(["se", "no"], s.Fields[1].Options);
        // The choice field starts at "no", which is one of its options.
        Assert.Contains(s.Fields[1].Value, s.Fields[1].Options);
        s.SetFieldValue("namn", "Kalle Anka");
        s.SetFieldValue("land", "se");
        using var back = TestPdf.Open(s.BuildBytesForSave());
        Assert.Equal(["Kalle Anka", "se"], back.Fields.Select(f => f.Value));
    }

    /// <summary>
    /// Builds a blank A4 page with two combined field-and-widget dictionaries: text "namn" at y 700
    /// and choice "land" at y 650, each 228×20 points.
    /// </summary>
    internal static byte[] FormPdf()
    {
        var doc = PdfSharp.Pdf.IO.PdfReader.Open(new MemoryStream(PdfEngine.BlankPage(595, 842)), PdfSharp.Pdf.IO.PdfDocumentOpenMode.Modify);
        PdfSharp.Pdf.PdfItem Field(string type, string name, double y)
        {
            var field = new PdfSharp.Pdf.PdfDictionary(doc);
            field.Elements["/Type"] = new PdfSharp.Pdf.PdfName("/Annot");
            field.Elements["/Subtype"] = new PdfSharp.Pdf.PdfName("/Widget");
            field.Elements["/FT"] = new PdfSharp.Pdf.PdfName(type);
            field.Elements["/T"] = new PdfSharp.Pdf.PdfString(name);
            // The text field starts empty and the choice field starts at "no".
            field.Elements["/V"] = new PdfSharp.Pdf.PdfString(type == "/Ch" ? "no" : "");
            field.Elements["/DA"] = new PdfSharp.Pdf.PdfString("/Helv 12 Tf 0 g");
            field.Elements["/Rect"] = new PdfSharp.Pdf.PdfArray(doc, new PdfSharp.Pdf.PdfReal(72), new PdfSharp.Pdf.PdfReal(y), new PdfSharp.Pdf.PdfReal(300), new PdfSharp.Pdf.PdfReal(y + 20));
            if (type == "/Ch")
                field.Elements["/Opt"] = new PdfSharp.Pdf.PdfArray(doc,
                    new PdfSharp.Pdf.PdfArray(doc, new PdfSharp.Pdf.PdfString("se"), new PdfSharp.Pdf.PdfString("Sverige")),
                    new PdfSharp.Pdf.PdfArray(doc, new PdfSharp.Pdf.PdfString("no"), new PdfSharp.Pdf.PdfString("Norge")));
            // The dictionary must be added as an indirect object first, or Reference stays null
            // and the non-null return fails.
            doc.Internals.AddObject(field);
            field.Elements["/P"] = doc.Pages[0].Reference;
            return field.Reference!;
        }
        var fields = new[] { Field("/Tx", "namn", 700), Field("/Ch", "land", 650) };
        // The same references appear in the page's /Annots and the AcroForm's /Fields, so each
        // dictionary is both widget and field.
        doc.Pages[0].Elements["/Annots"] = new PdfSharp.Pdf.PdfArray(doc, fields);
        var form = new PdfSharp.Pdf.PdfDictionary(doc);
        form.Elements["/Fields"] = new PdfSharp.Pdf.PdfArray(doc, fields);
        doc.Internals.Catalog.Elements["/AcroForm"] = form;
        var ms = new MemoryStream();
        doc.Save(ms);
        return ms.ToArray();
    }

    [Fact]
    public void OcrTextLayerMakesAScannedPageSearchable()
    {
        // A 200×100 all-zero image at 72 dpi gives a page with no text, which is what NeedsOcr
        // reports.
        var scan = PdfEngine.ImagesToPdf([(200, 100, new byte[200 * 100 * 4], 72.0, 72.0)]);
        using var s = TestPdf.Open(scan);
        Assert.True(s.NeedsOcr(s.Pages[0]));
        // After OCR words are added, a search finds "faktura" once and the session is no longer
        // pristine.
        s.AddOcrText(s.Pages[0], [new OcrWord("Skannad", 50, 50, 80, 16), new OcrWord("faktura", 140, 50, 70, 16)]);
        Assert.Single(s.Search(t => Patterns.FindText(t, "faktura")));
        Assert.False(s.Pristine);
    }

    [Fact]
    public void ImagesBecomePdfPages()
    {
        // Each pixel is BGRA 0, 0, 255, 255: opaque red.
        var red = Enumerable.Repeat(new byte[] { 0, 0, 255, 255 }, 40 * 20).SelectMany(p => p).ToArray();
        var bytes = PdfEngine.ImagesToPdf([(40, 20, red, 72.0, 72.0), (20, 40, red, 72.0, 72.0)]);
        using var s = TestPdf.Open(bytes);
        Assert.Equal(2, s.Pages.Count);
        // The 40×20 image gives a landscape first page.
        Assert.True(s.Geometry(s.Pages[0]).Width > s.Geometry(s.Pages[0]).Height);
        var px = s.RenderPage(s.Pages[0], 842, 595);
        // The centre of an 842×595 render is row 297, column 421; its first three bytes must be
        // the image's blue, green and red.
        var centre = (297 * 842 + 421) * 4;
        Assert.Equal(new byte[] { 0, 0, 255 }, px[centre..(centre + 3)]);
    }

    [Fact]
    public void UndoAndRedoRestoreTheState()
    {
        using var s = TestPdf.Open(TestPdf.Make("A", "B"));
        var before = s.Pages.Select(p => p.Id).ToList();
        // Trace: page A removed, a note added to B; undo drops the note, undo restores both pages,
        // redo removes A again.
        s.Commit(ChangeKind.Pages, () => s.Pages.RemoveAt(0));
        s.Commit(ChangeKind.Annots, () => s.Annots.Add(new Annot { PageId = s.Pages[0].Id, Type = AnnotType.Note }));
        s.Undo();
        Assert.Empty(s.Annots);
        s.Undo();
        Assert.Equal(before, s.Pages.Select(p => p.Id));
        Assert.False(s.CanUndo);
        s.Redo();
        Assert.Single(s.Pages);
        // Even an empty commit clears the redo history.
        s.Commit(ChangeKind.Annots, () => { });
        Assert.False(s.CanRedo);
    }
}
