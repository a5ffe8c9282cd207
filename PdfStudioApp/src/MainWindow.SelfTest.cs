/*
 * Drives the main window through a scripted end-to-end run. It opens the fixture PDF, adds
 * annotations, finds and applies redactions, rotates and undoes, runs OCR and fills in a form
 * where possible, then exports, compresses, switches layouts and full screen, opens each dialog
 * and searches, taking screenshots along the way. Every step reports through the local Check,
 * which counts failures and logs them; the log is written to selftest.log and the count is
 * returned. An exception anywhere in the main block records one failure and skips the remaining
 * steps, but the close check and the error-count check still run. FormatSize and CurrentBytesAsync
 * are helpers used elsewhere in the window.
 */
using Microsoft.Win32;
using PdfStudio.App.Controls;
using PdfStudio.App.Dialogs;
using PdfStudio.App.Panels;
using PdfStudio.App.Services;
using PdfStudio.Core;
using PdfStudio.Core.Pdfium;
using PdfStudio.Core.Writing;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Point = System.Windows.Point;
using Vector = System.Windows.Vector;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Encoding = System.Text.Encoding;
using Path = System.IO.Path;

namespace PdfStudio.App;

public partial class MainWindow : Window
{
    #region Self test

    /// <summary>Runs the user interface through its paces with real files and writes screenshots
    /// and a log to the output folder. Used to verify the application end to end.</summary>
    internal async Task<int> RunSelfTestAsync(string outDir, string fixture)
    {
        Directory.CreateDirectory(outDir);
        // Fixed Swedish culture regardless of what locale the test machine has.
        System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("sv-SE");
        System.Globalization.CultureInfo.CurrentUICulture = new System.Globalization.CultureInfo("sv-SE");
        var log = new List<string>();
        int failed = 0;
      try
      {

        // Any icon that fails to load throws and ends the main block. The check after it passes
        // whenever it is reached.
        foreach (string icon in new[] { "open", "save", "print", "redact", "redactText", "searchRedact", "rect", "settings", "more", "combine", "image", "info", "sidebar", "fitPage" })
            Icons.Get(icon);
        Check("icons", true, "");

        // The dialog focus search must find the one text box even when it sits inside a grid.
        var focusTest = new Grid();
        focusTest.ColumnDefinitions.Add(new());
        focusTest.RowDefinitions.Add(new());
        var onlyBox = new TextBox();
        Grid.SetColumn(onlyBox, 0);
        focusTest.Children.Add(onlyBox);
        // The first grid holds no input, so the search must move on into the second grid to find
        // onlyBox.
        Check("dialog focus search handles grids", Dialog.FindFirstInput(new StackPanel { Children = { new Grid { ColumnDefinitions = { new() } }, focusTest } }) == onlyBox, "");

        // Gives the window, and so the screenshots, a fixed size.
        Width = 1440; Height = 900;
        await Wait(800);

        // ------- Home screen -------
        Shot("01-home");
        Check("home screen", _home.Visibility == Visibility.Visible, "");
        // On failure the detail shows what the page string translated to.
        Check("english texts", Loc.TranslateForTest("Spara") == "Save" && Loc.TranslateForTest("Sida 3 av 7") == "Page 3 of 7"
            && Loc.TranslateForTest("Kunde inte spara: disk full") == "Could not save: disk full"
            && Loc.TranslateForTest("  Textstorlek") == "  Text size", Loc.TranslateForTest("Sida 3 av 7"));
        // The visible home-screen text is checked only when the app runs in English.
        if (Loc.IsEnglish)
        {
            var homeText = _home.FindVisualChildren<TextBlock>().Select(t => t.Text).ToList();
            Check("home screen in English", homeText.Contains("Welcome to PdfStudio") && homeText.Contains("Open PDF")
                && !homeText.Contains("Öppna PDF"), string.Join(" | ", homeText.Take(12)));
        }
        await OpenPathsAsync([fixture]);
        await Wait(1500);
        // The fixture is expected to have exactly two pages.
        Check("document opened", S is { Pages.Count: 2 }, $"pages={S?.Pages.Count}");
        Shot("02-viewer");

        // ------- Comment: annotations -------
        var s = S;
        SetMode(Mode.Comment);
        // Indexing [0] throws if "Bakgrund" is not found, which ends the main block.
        var hit = s.Search(t => Patterns.FindText(t, "Bakgrund"))[0];
        var p1 = s.Pages[0].Id;
        // All test annotations are added inside one Commit of kind Annots.
        s.Commit(ChangeKind.Annots, () => AddTestAnnotations(s, p1, hit));
        var sigImg = SignatureDialog.FromText("Test Testsson", SignatureDialog.AvailableScriptFonts()[0], System.Windows.Media.Color.FromRgb(22, 52, 150));
        Check("signature rendered from text", sigImg is { Width: > 100, Height: > 20 }, $"{sigImg?.Width}x{sigImg?.Height}");
        _viewer.SetTool(Tool.Arrow);
        Check("shape tools selectable", _viewer.Tool == Tool.Arrow, "");
        _viewer.SetTool(Tool.Select);
        // The footer placeholders are checked below: page 2 of the saved file must read "Sida 2 av
        // 2".
        s.SetDecorations(new Decorations { FooterCenter = "Sida {sida} av {antal}", HeaderLeft = "{filnamn}", WatermarkText = "UTKAST" });
        _viewer.SelectAnnot(s.Annots[0].Id);
        await Wait(600);
        Shot("03-comment");

        // Page numbers and the watermark must survive into the saved document.
        using (var check = PdfiumDocument.Open(s.BuildBytes(true), null))
        {
            Check("page numbers and watermark in saved file", check.GetText(1).Text.Contains("Sida 2 av 2") && check.GetText(0).Text.Contains("UTKAST"), "");
        }

        // Expects exactly eight annotations at this point.
        Check("annotations created", s.Annots.Count == 8, "");

        SetMode(Mode.View);
        // The side tab is stored per session and read by RenderSidebar.
        _sideTab[s] = "comments";
        RenderSidebar();
        await Wait(600);
        Shot("04-comments");
        _sideTab[s] = "pages";
        RenderSidebar();

        // ------- Redact: search for personal data -------
        SetMode(Mode.Redact);
        // Expects at least three personal-data hits in the fixture.
        var hits = s.Search(t => Patterns.FindPatterns(t, ["personnummer", "email"]));
        Check("search & redact finds personal data", hits.Count >= 3, $"hits={hits.Count}");
        _viewer.SetSearchHits(hits, -1);
        await Wait(600);
        Shot("05-redact-search");

        // Redact the search results
        s.Commit(ChangeKind.Annots, () => s.Annots.AddRange(hits.Select(h => new Annot { PageId = h.PageId, Type = AnnotType.Redact, Author = "Test", Quads = [Quad.FromRect(PdfRect.Union(h.Rects))] })));
        _viewer.SetSearchHits([], -1);

        // Redact every occurrence of a name, then a whole page
        int marked = s.MarkAllOccurrences("Anna Andersson", new Rgb(1, 1, 1), "Sekretess", "Test");
        Check("redact all occurrences", marked >= 2, $"marks={marked}");
        // The range "2" selects only the second page, so exactly one mark is expected.
        int pageMarks = s.MarkPagesForRedaction(Redaction.ParsePageRange("2", s.Pages.Count), null, "Sekretess", "Test");
        Check("redact whole page", pageMarks == 1, "");
        RenderSubBar();
        await Wait(600);
        Shot("06-redact-marks");

        // Apply and verify the text is really gone.
        bool applied = await ApplyRedactionsAsync(true);
        await Wait(1500);
        // After applying, the session must be marked Redacted with no pending marks left.
        Check("redactions applied", applied && s.Redacted && s.RedactionCount == 0, "");
        Shot("07-redacted");

        var redactedBytes = s.BuildBytes(true);
        using (var pdf = PdfiumDocument.Open(redactedBytes, null))
        {
            var all = string.Join("\n", Enumerable.Range(0, pdf.PageCount).Select(i => pdf.GetText(i).Text));
            // Reads all pages of the rebuilt file to confirm the redacted strings are gone, the
            // labels were added and unredacted text can still be extracted.
            Check("redacted text removed", !all.Contains("9876") && !all.Contains("example.se") && !all.Contains("Andersson") && !all.Contains("Bertil"), "");
            Check("redaction labels present", all.Contains("Sekretess") && all.Contains("OSL 26 kap. 1"), "");
            Check("other text searchable", all.Contains("Bakgrund"), "");
        }

        File.WriteAllBytes(Path.Combine(outDir, "redacted.pdf"), redactedBytes);

        // ------- Pages: rotate, undo -------
        SetMode(Mode.Pages);
        await Wait(1200);
        Shot("08-pages");
        int rot = s.Pages[1].Rotation;
        s.SelectedPages.Clear(); s.SelectedPages.Add(s.Pages[1].Id);
        RotatePages(SelectedPages(), 90);
        // Rotation wraps at 360: a page at 270 must become 0.
        Check("rotate page", s.Pages[1].Rotation == (rot + 90) % 360, "");
        s.Undo();
        Check("undo", s.Pages[1].Rotation == rot, "");

        // ------- OCR: scanned pages become searchable, without growing the file -------
        if (OcrService.CreateEngine() is var ocrEngine && ocrEngine is not null)
        {
            using (var src = PdfiumDocument.Open(File.ReadAllBytes(fixture), null))
            {
                var pg = src.GetGeometry(0, 0);
                // Converts page points to 150 dpi pixels: a 612-point width becomes 1275 pixels.
                int bw = (int)(pg.Width * 150 / 72.0), bh = (int)(pg.Height * 150 / 72.0);
                // An image-only PDF of the same render serves as the size baseline that the scan
                // pipeline's output must not exceed.
                var raw = PdfEngine.ImagesToPdf(new[] { (bw, bh, src.Render(0, bw, bh, 0), 150d, 150d) });
                var scanned = await OpenScannedPagesAsync([(bw, bh, src.Render(0, bw, bh, 0), 150d, 150d)]);
                Check("scan pipeline never makes the file bigger", scanned.OriginalBytes.Length <= raw.Length, $"{raw.Length} → {scanned.OriginalBytes.Length}");
                var text = scanned.Text(scanned.Pages[0]).Text;
                int words = text.Split([' ', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries).Length;
                Check("OCR recognizes scanned text", words > 20 && text.Contains("ipsum", StringComparison.OrdinalIgnoreCase), $"words={words} lang={OcrService.LanguageName(ocrEngine)}");
                await Wait(800);
                Shot("10-ocr");
                // Clearing Dirty lets the session close without a save prompt.
                scanned.Dirty = false;
                await CloseSessionAsync(scanned);
                Activate(s);
            }
        }
        else log.Add("SKIP OCR (Windows OCR not available)");

        // ------- Forms: fill in, save, reload -------
        string formFixture = Path.Combine(Path.GetDirectoryName(fixture)!, "formular.pdf");
        // The form step runs only when formular.pdf sits beside the fixture, and is skipped
        // without a log entry otherwise.
        if (File.Exists(formFixture))
        {
            await OpenPathsAsync([formFixture]);
            await Wait(1200);
            var f = S;
            Check("form fields read", f.Fields.Count == 5, $"fields={f.Fields.Count}");
            f.SetFieldValue("namn", "Åsa Öberg");
            f.SetFieldValue("godkann", "Yes");
            f.SetFieldValue("ort", "Malmö");
            await Wait(600);
            int fields = _viewer.FindVisualChildren<TextBox>().Count();
            Check("form field editors shown", fields >= 2, $"textboxes={fields}");
            Shot("11-form");
            // Reopens the built bytes to prove the field value was written into the file.
            using (var reloaded = DocumentSession.Open(f.BuildBytes(true), "f.pdf", null))
            {
                Check("form values saved", reloaded.Fields.First(x => x.Name == "namn").Value == "Åsa Öberg", "");
            }
            f.Dirty = false; await CloseSessionAsync(f);
            Activate(s);
        }

        // ------- Bookmarks -------
        SetMode(Mode.View);
        _sideTab[s] = "bookmarks";
        RenderSidebar();
        await Wait(600);
        Check("bookmarks tab shown", SideContent.Content is ScrollViewer { Content: TreeView { Items.Count: > 0 } }, "");
        Shot("12-bookmarks");
        _sideTab[s] = "pages";
        RenderSidebar();

        // ------- Export as images -------
        string expDir = Path.Combine(outDir, "export");
        Directory.CreateDirectory(expDir);
        int exported = await ExportImagesAsync(s.BuildBytes(true), expDir, "sida", 72, false);
        Check("export pages as PNG", exported == s.Pages.Count && Directory.GetFiles(expDir, "*.png").Length == exported, "");

        // ------- Compress: a scanned PDF must become much smaller -------
        using (var src = PdfiumDocument.Open(File.ReadAllBytes(fixture), null))
        {
            var pg = src.GetGeometry(0, 0);
            // Renders at 300 dpi, so the image-only PDF has one large picture for Compress to
            // shrink.
            int bw = (int)(pg.Width * 300 / 72.0), bh = (int)(pg.Height * 300 / 72.0);
            var image = src.Render(0, bw, bh, 0);
            var bytes = PdfEngine.ImagesToPdf([(bw, bh, image, 300d, 300d)]);
            var compressed = Compressor.Compress(bytes, CompressOptions.Balanced, WpfImageCodec.Instance);
            using var check = PdfiumDocument.Open(compressed.Bytes, null);
            var pix = check.Render(0, 200, 280, 0);
            // Requires exactly one recompressed image, a size below 90% of the input, and at least
            // one byte under 100 in the rendered pixels.
            Check("compress makes scanned PDF smaller and still renders",
                compressed.ImagesRecompressed == 1 && compressed.Size < bytes.Length * 0.9 && pix.Any(b => b < 100), $"{bytes.Length} → {compressed.Size}");
        }

        // ------- Layout: two pages, single page, dark pages, full screen -------
        SetPageLayout(PageLayout.Two);
        await Wait(900);
        Shot("13-two-pages");
        Check("two pages side by side", _viewer.Layout == PageLayout.Two && _viewer.CurrentPage == 0, "");
        SetPageLayout(PageLayout.Single);
        await Wait(500);
        _viewer.ScrollToPage(1);
        await Wait(500);
        Check("single page mode turns pages", _viewer.CurrentPage == 1, "");
        _viewer.Options.DarkPages = true;
        _viewer.Rerender();
        await Wait(900);
        Shot("14-single-dark-pages");
        _viewer.Options.DarkPages = false;
        _viewer.Rerender();

        SetPageLayout(PageLayout.Continuous); _viewer.ScrollToPage(0);
        SetFullscreen(true);
        await Wait(500);
        Check("full screen hides toolbars", ToolbarBorder.Visibility == Visibility.Collapsed && WindowStyle == WindowStyle.None, "");
        SetFullscreen(false);
        await Wait(500);
        Check("full screen ends", ToolbarBorder.Visibility == Visibility.Visible && WindowStyle != WindowStyle.None, "");

        var dark = new ResourceDictionary { Source = new Uri("pack://application:,,,/Themes/Dark.xaml") };
        // Checks that the dark theme's Surface brush has a red channel below 60.
        Check("dark theme loads", dark["Surface"] is SolidColorBrush b && b.Color.R < 60, "");

        // ------- Dialogs open without error -------
        var dialogShots = new List<string>();
        // The hook screenshots every dialog that opens and closes it, and is cleared after the loop.
        Dialog.Shown = d => ShotDialog(d, outDir, log, dialogShots);
        SetMode(Mode.View);
        foreach (var (title, open) in new (string Title, Action Open)[]
        {
            ("Inställningar", ShowSettings), ("Kortkommandon", ShowShortcuts), ("Om PdfStudio", ShowAbout),
            ("Dokumentegenskaper", ShowProperties), ("Lösenordsskydd", ShowProtectionDialog),
            ("Sidnummer", ShowHeaderFooterDialog), ("Vattenstämpel", ShowWatermarkDialog),
            ("Maskera sidor", RedactPagesDialog), ("Maskeringslogg", ShowRedactionLog),
            ("Signatur", CreateSignature), ("Komprimera", () => _ = CompressDialogAsync()), ("Exportera", () => _ = ExportDialogAsync()),
            ("Rapportera problem", ShowReportProblem),
        })
        {
            // The dialog may show later, so wait before counting.
            int before = dialogShots.Count;
            // Opening a dialog counts as a pass only if the Shown hook captured it within 300 ms.
            // An exception fails that dialog alone and the loop continues.
            try { open(); await Wait(300); Check("dialog opens: " + title, dialogShots.Count > before, ""); }
            catch (Exception ex) { Check("dialog opens: " + title, false, ex.GetType().Name + ": " + ex.Message); }
        }
        // Clearing the hook lets later dialogs show normally.
        Dialog.Shown = null;

        // ------- Search panel -------
        SetMode(Mode.View);
        SetRightPanel("search");
        _search.FocusInput("bistånd");
        await Wait(1200);
        Shot("09-search");

      }
      catch (Exception ex) { Check("self test completed", false, ex.ToString()); }

        // ------- Closing must not lose work -------
        try
        {
            // S may be null if the main block failed early; the catch then records this check as
            // failed.
            S.Dirty = true;
            Close();
            // Close with a dirty session must leave the window open and set _closePending.
            Check("close with unsaved changes is cancelled safely", IsVisible && _closePending, "");
            // Clearing Dirty keeps the real shutdown after the test from being held up.
            foreach (var session in _sessions) session.Dirty = false;
        }
        catch (Exception ex) { Check("close with unsaved changes is cancelled safely", false, ex.Message); }

        // Fails if any unhandled exception reached App during the run, and logs the last one.
        Check("no unexpected errors during the test", App.UnhandledCount == 0, $"errors={App.UnhandledCount} {App.LastUnhandled}");

        log.Add(failed == 0 ? "ALL PASSED" : $"{failed} FAILED");
        await File.WriteAllLinesAsync(Path.Combine(outDir, "selftest.log"), log);
        foreach (var session in _sessions) session.Dirty = false;
        return failed;

        #region local helpers
        // Forwards to the static Check, sharing log and failed through a ref.
        void Check(string name, bool ok, string detail) => MainWindow.Check(log, ref failed, name, ok, detail);

        Task Wait(int ms) => SelfTestWait(ms);

        void Shot(string name) => this.Shot(outDir, name);
        #endregion
    }

    /// <summary>
    /// Bytes below 1024 print as is, kB with no decimals and MB with one. For example, 1536 gives
    /// "2 kB". Under sv-SE, 1572864 gives "1,5 MB".
    /// </summary>
    internal static string FormatSize(long bytes) => bytes < 1024 ? $"{bytes} byte"
        : bytes < 1024 * 1024 ? $"{bytes / 1024.0:0} kB" : $"{bytes / 1048576.0:0.0} MB";

    /// <summary>Returns the document bytes, asking first when redaction marks have not been applied.</summary>
    private async Task<byte[]?> CurrentBytesAsync(DocumentSession s, string busy)
    {
        // Declining the warning returns null, which callers must treat as cancel.
        if (s.RedactionCount > 0 && !Dialog.Confirm(this, "Ej verkställd maskering",
            $"Dokumentet har {s.RedactionCount} maskeringsmarkeringar som inte har verkställts. Innehållet under dem följer med. Fortsätta ändå?",
            "Fortsätt", "primary", "alert")) return null;
        try
        {
            // The busy indicator is disposed when the build finishes or throws.
            using var _ = _feedback.Busy(busy);
            // Read-only sessions return their original bytes unchanged. Others are rebuilt on a
            // thread-pool thread.
            return await Task.Run(() => s.ReadOnly ? s.OriginalBytes : s.BuildBytes(true));
        }
        catch (Exception ex) { _feedback.Toast("Det gick inte: " + ex.Message, ToastKind.Error); return null; }
    }
    #endregion
}
