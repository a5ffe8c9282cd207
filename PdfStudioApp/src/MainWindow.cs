/*
 * Turns files into PDF document sessions, saves and prints them, and runs the file, folder and
 * confirmation dialogs these steps need. Opening reads PDFs directly, draws images into a PDF, and
 * hands other formats to an external converter, then prompts for a password until the document
 * opens or the user gives up. Saving first settles any pending redactions, then picks a path,
 * builds the bytes off the UI thread and writes them through a temporary file before marking the
 * session saved. Printing rebuilds the current session's bytes, rasterizes each page in the chosen
 * range, and places the images on a fixed document sized to the printer's printable area. Results
 * and errors reach the user as toasts or busy overlays through the shared feedback control.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;
using Microsoft.Win32;
using PdfStudio.App.Controls;
using PdfStudio.App.Dialogs;
using PdfStudio.App.Panels;
using PdfStudio.App.Services;
using PdfStudio.Core;
using PdfStudio.Core.Pdfium;
using PdfStudio.Core.Services;
using PdfStudio.Core.Writing;

namespace PdfStudio.App;

public partial class MainWindow : Window
{
    const string LibreOfficeUrl = "https://www.libreoffice.org/download/download-libreoffice/";
    const string WiaFormatJpeg = "{B96B3CAE-0728-11D3-9D7B-0000F81EF32E}";

    // ---------------------------------------------------------------------
    // Session / document lifecycle
    // ---------------------------------------------------------------------

    readonly List<DocumentSession> _sessions = [];
    /// <summary>
    /// Currently shown session, or null when no document is open.
    /// </summary>
    DocumentSession? _active;
    /// <summary>
    /// Per-session state is keyed by the session object itself, so each entry belongs to one open
    /// document.
    /// </summary>
    readonly Dictionary<DocumentSession, Mode> _modes = [];
    readonly Dictionary<DocumentSession, string> _sideTab = [];
    /// <summary>
    /// Keyed by a string rather than by session, unlike the dictionaries above.
    /// </summary>
    readonly Dictionary<string, List<Bookmark>> _bookmarkCache = [];

    // Controls
    readonly PdfViewer _viewer;
    readonly PageGrid _thumbs, _organizer;
    readonly CommentsPanel _comments;
    readonly SearchPanel _search;
    readonly RedactPanel _redact;
    readonly ScrollViewer _home;
    readonly Feedback _feedback;
    string _right = "thumbs";
    bool _closeConfirmed;
    TextBox? _pageBox;
    TextBlock? _zoomText;
    DefaultAppState _defaultState;
    readonly DockPanel _organizerHost;
    bool _closePending;
    double _organizerWidth;
    Tool _lastShape = Tool.Rect;
    readonly Dictionary<DocumentSession, int> _pageOf = []; // last viewed page per document
    bool _restoring;
    bool _fullscreen;
    (WindowState State, WindowStyle Style, ResizeMode Resize)? _beforeFullscreen;

    // ---------------------------------------------------------------------
    // File dialogs
    // ---------------------------------------------------------------------

    string[] PickFiles(string filter, string title)
    {
        // Multiselect is on, so a cancelled dialog yields an empty array rather than null; callers
        // test the array's length.
        var d = new OpenFileDialog { Filter = Loc.Filter(filter), Multiselect = true, Title = Loc.T(title) };
        return d.ShowDialog(this) == true ? d.FileNames : [];
    }

    string? PickSavePath(string defaultPath, string title)
    {
        // If the default path has no directory, or that directory no longer exists, the dialog
        // starts in the user's Documents folder.
        var d = new SaveFileDialog
        {
            Filter = Loc.Filter("PDF-dokument (*.pdf)|*.pdf"),
            Title = Loc.T(title),
            FileName = Path.GetFileName(defaultPath),
            InitialDirectory = Path.GetDirectoryName(defaultPath) is { Length: > 0 } dir && Directory.Exists(dir)
                ? dir : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            AddExtension = true, DefaultExt = ".pdf"
        };
        return d.ShowDialog(this) == true ? d.FileName : null;
    }

    string? PickFolder(string title, string? initial = null)
    {
        var d = new OpenFolderDialog { Title = Loc.T(title) };
        if (initial != null && Directory.Exists(initial)) d.InitialDirectory = initial;
        return d.ShowDialog(this) == true ? d.FolderName : null;
    }

    static void ShowInFolder(string path)
    {
        // Any failure to launch the shell is swallowed, because revealing the file is only a
        // convenience after a successful save.
        try { Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = true }); }
        catch { }
    }

    // ---------------------------------------------------------------------
    // Open / import
    // ---------------------------------------------------------------------

    async Task OpenDialogAsync()
    {
        var paths = PickFiles(AllFilter, "Öppna");
        if (paths.Length > 0) await OpenPathsAsync(paths);
    }

    async Task CreatePdfDialogAsync()
    {
        var paths = PickFiles(ConvertibleFilter, "Skapa PDF");
        if (paths.Length > 0) await OpenPathsAsync(paths);
    }

    /// <summary>
    /// The first entry joins *.pdf with every convertible extension, so one filter shows all
    /// openable files.
    /// </summary>
    static string AllFilter => "Alla dokument som stöds|*.pdf;" + string.Join(";", Converter.ConvertibleExtensions.Select(e => "*." + e))
        + "|PDF-dokument (*.pdf)|*.pdf|Word / OpenDocument|*.doc;*.docx;*.odt;*.rtf;*.txt|Alla filer (*.*)|*.*";
    static string ConvertibleFilter => "Dokument och bilder|" + string.Join(";", Converter.ConvertibleExtensions.Select(e => "*." + e))
        + "|Word / OpenDocument|*.doc;*.docx;*.odt;*.rtf;*.txt|Alla filer (*.*)|*.*";

    public void OpenFilesFromShell(IEnumerable<string> files)
    {
        // Fire-and-forget: the task is discarded, so shell callers return at once.
        _ = OpenPathsAsync(files.ToArray());
    }

    async Task<byte[]> FileToPdfBytesAsync(string path)
    {
        // Images take a fast in-process path, while unknown kinds are rejected before any
        // converter is tried.
        var kind = Converter.KindOf(path);
        if (kind == DocKind.Pdf) return await File.ReadAllBytesAsync(path);
        if (kind == DocKind.Image)
        {
            try
            {
                // If decoding fails, the exception is caught only when an external converter is
                // installed; the method then falls through to the converter. Without a converter,
                // the original decode exception escapes unchanged.
                var frames = Ui.DecodeImage(path);
                return await Task.Run(() => PdfEngine.ImagesToPdf(frames, true));
            }
            catch when (Converter.FindLibreOffice() != null) { /* format the fast path can't read */ }
        }
        if (kind == DocKind.Unknown) throw new ConversionException("UNSUPPORTED", path, "");
        // Converter errors are mapped to ConversionException codes that ShowConversionError
        // branches on.
        try { return await Converter.ToPdfAsync(path, Settings.Converter, default, Settings.CreatePdfA); }
        catch (NoConverterException) { throw new ConversionException("NO_CONVERTER", path, ""); }
        catch (Exception ex) { throw new ConversionException("FAILED", path, ex.Message); }
    }

    void ShowConversionError(Exception e, string path)
    {
        // A missing converter gets a dialog that can open the converter's download page; other
        // errors become toasts. The final branch prefers ConversionException.Detail over the
        // exception message.
        if (e is ConversionException { Code: "NO_CONVERTER" })
        {
            var ext = Path.GetExtension(path).TrimStart('.').ToUpperInvariant();
            if (Dialog.Show(this, "Skapa PDF",
                $"För att skapa PDF från {ext}-filer behövs Microsoft Word/Office eller det kostnadsfria LibreOffice.",
                [new DialogButton<bool>("Stäng", false, "Btn"), new DialogButton<bool>("Hämta LibreOffice", true, "primary")],
                false, 480d, "fileWord"))
                Process.Start(new ProcessStartInfo(LibreOfficeUrl) { UseShellExecute = true });
        }
        else if (e is ConversionException { Code: "UNSUPPORTED" })
            _feedback.Toast($"Filtypen stöds inte: {Path.GetFileName(path)}", ToastKind.Error);
        else
            _feedback.Toast($"Det gick inte att konvertera {Path.GetFileName(path)}: {(e is ConversionException ce ? ce.Detail : e.Message)}", ToastKind.Error);
    }

    DocumentSession? OpenSessionWithPassword(byte[] bytes, string name)
    {
        string? pw = null;
        // After the user has entered one password, any later failure must mean a wrong password,
        // so this flag adds the retry text even if the exception does not report it.
        bool wrong = false;
        while (true)
        {
            try { return DocumentSession.Open(bytes, name, pw); }
            catch (PdfPasswordException e)
            {
                pw = Dialog.Prompt(this, "Lösenordsskyddat dokument",
                    (wrong || e.WrongPassword ? "Fel lösenord, försök igen.\n\n" : "") + $"”{name}” är skyddat med lösenord. Ange lösenordet för att öppna det.", "", true);
                // A cancelled prompt returns null, which ends the loop without opening a session.
                if (pw == null) return null;
                wrong = true;
            }
        }
    }

    /// <summary>Opens a printed job as a new, unsaved document, titled from the job's own metadata.</summary>
    public void OpenPrintedJob(string file)
    {
        try
        {
            var s = DocumentSession.Open(File.ReadAllBytes(file), "utskrift.pdf", null);
            // The title comes from the metadata of the first page's source PDF.
            string title = s.Sources[s.Pages[0].Src].Pdf.GetMeta("Title").Trim();
            // Printer-style prefixes and trailing extensions are stripped, e.g. "Microsoft Word -
            // Report.docx" becomes "Report".
            title = Regex.Replace(title, @"^Microsoft (Word|Excel|PowerPoint) - ", "", RegexOptions.IgnoreCase);
            title = Regex.Replace(title, @"\.(docx?|xlsx?|pptx?|odt|txt|html?)$", "", RegexOptions.IgnoreCase);
            foreach (var ch in Path.GetInvalidFileNameChars()) title = title.Replace(ch, '_');
            if (title.Length == 0 || title.Equals("untitled", StringComparison.OrdinalIgnoreCase))
                title = $"Utskrift {DateTime.Now:yyyy-MM-dd HH.mm}";
            // The title is cut to 120 characters to keep the suggested file name within reasonable
            // path lengths.
            if (title.Length > 120) title = title[..120];
            s.Name = title + ".pdf";
            s.SuggestedPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), s.Name);
            // The session is marked dirty so that closing it prompts a save, since it has no file
            // on disk yet.
            s.Dirty = true;
            AddSession(s);
            Activate();
            _feedback.Toast($"Utskrift mottagen: {s.Name}", ToastKind.Success);
        }
        catch (Exception e) { _feedback.Toast("Kunde inte öppna utskriften: " + e.Message, ToastKind.Error); }
    }

    static string UniquePdfPath(string source, string? dir)
    {
        dir ??= Path.GetDirectoryName(source)!;
        var name = Path.GetFileNameWithoutExtension(source);
        var path = Path.Combine(dir, name + ".pdf");
        // The first free name is taken, e.g. for "report.docx", "report.pdf", then "report
        // (1).pdf", "report (2).pdf" and so on.
        for (int i = 1; File.Exists(path); i++) path = Path.Combine(dir, $"{name} ({i}).pdf");
        return path;
    }

    /// <summary>Write PDF bytes onto a path. Returns true on success; otherwise false with a reason the user
    /// can act on. Writes through a temp file so a failed or cancelled save never leaves a half-written PDF.</summary>
    static bool WriteFile(string path, byte[] bytes, out string? error)
    {
        // The temp file sits beside the target, so the move stays on the same volume.
        string tmp = path + ".pdfstudio-tmp";
        try
        {
            File.WriteAllBytes(tmp, bytes);
            try { File.Move(tmp, path, overwrite: true); }
            catch (IOException)
            {
                // Locked only on the last step: write in place rather than fail.
                File.WriteAllBytes(path, bytes);
                // The temp file is removed after the in-place write, so only the target remains.
                File.Delete(tmp);
            }
            error = null;
            return true;
        }
        catch (Exception e)
        {
            try { File.Delete(tmp); } catch { }
            // Lock and permission failures get a message the user can act on; anything else passes
            // its own message through.
            error = e is IOException or UnauthorizedAccessException
                ? "Filen används av ett annat program eller är skrivskyddad. Stäng den där eller spara under ett annat namn."
                : e.Message;
            return false;
        }
    }

    // ---------------------------------------------------------------------
    // Save
    // ---------------------------------------------------------------------

    string SuggestedSavePath(DocumentSession s) =>
        s.Redacted && s.FilePath != null && s.FilePath == s.RedactOrigin
            ? Path.Combine(Path.GetDirectoryName(s.FilePath)!, Path.GetFileNameWithoutExtension(s.FilePath) + " (maskerad).pdf")
            : s.FilePath ?? s.SuggestedPath ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), s.Name);

    async Task<bool> SaveAsync(bool saveAs, DocumentSession? target = null)
    {
        var s = target ?? S; if (s == null) return false;
        if (s.ReadOnly)
        {
            // Read-only sessions are saved only as a copy of their original bytes, so edits are
            // never written.
            var copyPath = PickSavePath(s.FilePath ?? s.Name, "Spara en kopia");
            if (copyPath == null) return false;
            if (!WriteFile(copyPath, s.OriginalBytes, out var copyError))
                _feedback.Toast("Kunde inte spara: " + copyError, ToastKind.Error);
            // Success is read from the out error, which WriteFile sets to null only when it
            // returns true.
            return copyError == null;
        }

        // Unapplied redaction marks leave the underlying content readable, so the user must choose
        // before saving. Cancelling, or a failed apply, aborts the save.
        if (s.RedactionCount > 0)
        {
            var choice = Dialog.Show(this, "Verkställ maskering",
                $"Dokumentet har {s.RedactionCount} markeringar för maskering som inte har verkställts. Innehållet under dem är fortfarande läsbart.",
                [new DialogButton<string>("Avbryt", "cancel", "Btn"), new DialogButton<string>("Spara med markeringar", "keep", "Btn"),
                 new DialogButton<string>("Verkställ och spara", "apply", "danger")],
                "cancel", 480d, "alert");
            if (choice == "cancel") return false;
            if (choice == "apply" && !await ApplyRedactionsAsync(true)) return false;
        }

        var path = s.FilePath;
        // A redacted document still pointing at its original file always goes through the dialog,
        // which suggests a " (maskerad).pdf" sibling rather than overwriting the source.
        if (path == null || saveAs || (s.Redacted && s.FilePath != null && s.FilePath == s.RedactOrigin))
        {
            path = PickSavePath(SuggestedSavePath(s), "Spara som");
            if (path == null) return false;
        }
        try
        {
            byte[] output;
            // The bytes are built on a worker thread while the busy overlay is shown. The overlay
            // is disposed before the file is written.
            using (_feedback.Busy("Sparar…")) output = await Task.Run(() => s.BuildBytesForSave());
            if (!WriteFile(path, output, out var saveError))
            {
                _feedback.Toast("Kunde inte spara: " + saveError, ToastKind.Error);
                return false;
            }
            // The session is marked saved only after the bytes are on disk; a failed write leaves
            // it dirty.
            s.MarkSaved(path);
            Settings.AddRecent(path);
            // The path is copied into its own local for the "show in folder" toast action.
            var saved = path;
            _feedback.Toast("Sparat: " + Path.GetFileName(path), ToastKind.Success,
                ("Visa i mapp", () => ShowInFolder(saved)));
            RenderAll();
            return true;
        }
        catch (Exception e) { _feedback.Toast("Kunde inte spara: " + e.Message, ToastKind.Error); return false; }
    }

    async Task<bool> ConfirmCloseAsync(DocumentSession s)
    {
        if (!s.Dirty) return true;
        Activate(s);
        var r = Dialog.Show(this, "Osparade ändringar",
            $"Vill du spara ändringarna i ”{s.Name}”?",
            [new DialogButton<string>("Avbryt", "cancel", "Btn"), new DialogButton<string>("Spara inte", "discard", "Btn"),
             new DialogButton<string>("Spara", "save", "primary")],
            "cancel", 480d, "alert");
        // Only an explicit cancel keeps the document open. Choosing save returns SaveAsync's
        // result, so a cancelled or failed save also blocks the close; discard, or any other
        // answer, allows it.
        return r switch { "cancel" => false, "save" => await SaveAsync(false, s), _ => true };
    }

    // ---------------------------------------------------------------------
    // Print
    // ---------------------------------------------------------------------

    async Task PrintAsync()
    {
        var s = S; if (s == null) return;
        var pd = new System.Windows.Controls.PrintDialog { UserPageRangeEnabled = true };
        if (pd.ShowDialog() != true) return;
        try
        {
            using var busy = _feedback.Busy("Förbereder utskrift…");
            // The bytes are rebuilt from the session, so the printout includes unsaved edits.
            var bytes = await Task.Run(() => s.BuildBytes(false, null));
            using var pdf = PdfiumDocument.Open(bytes, null);
            int from = 0, to = pdf.PageCount - 1;
            if (pd.PageRangeSelection == PageRangeSelection.UserPages)
            {
                // Dialog pages are 1-based and are clamped into the document, e.g. 3–99 on a
                // 10-page file gives indices 2–9. `to` is never allowed below `from`.
                from = Math.Clamp(pd.PageRange.PageFrom - 1, 0, pdf.PageCount - 1);
                to = Math.Clamp(pd.PageRange.PageTo - 1, from, pdf.PageCount - 1);
            }

            var doc = new FixedDocument();
            double pw = pd.PrintableAreaWidth, ph = pd.PrintableAreaHeight;
            doc.DocumentPaginator.PageSize = new System.Windows.Size(pw, ph);
            for (int i = from; i <= to; i++)
            {
                // Progress runs from 0 toward 1 across the range: (i - from) / (to - from + 1).
                busy.Update($"Förbereder utskrift… sida {i + 1} av {to + 1}", (double)(i - from) / (to - from + 1));
                var g = pdf.GetGeometry(i, 0);
                // Landscape pages are turned to fit a portrait sheet.
                bool landscape = g.Width > g.Height && ph > pw;
                // For rotated pages the fit is computed on swapped dimensions, because the
                // rotation below swaps the image's layout width and height.
                double pageW = landscape ? g.Height : g.Width;
                double pageH = landscape ? g.Width : g.Height;
                double scale = Math.Min(pw / (pageW * PdfViewer.PtToDip), ph / (pageH * PdfViewer.PtToDip));
                // Resolution is capped at 200 dpi and at about 3e7 pixels per page. A 612×792 pt
                // page renders at 200/72, giving 1700×2200 pixels; a 2000×3000 pt page is held to
                // √5 ≈ 2.24, giving 4472×6708 pixels.
                double renderScale = Math.Min(200d / 72d, Math.Sqrt(3e7 / (g.Width * g.Height)));
                int w = (int)(g.Width * renderScale), h = (int)(g.Height * renderScale);
                // The index is copied so the background render lambda captures a stable value.
                int idx = i;
                var pixels = await Task.Run(() => pdf.Render(idx, w, h, 0, true, true));
                var image = new System.Windows.Controls.Image
                {
                    Source = Ui.ToBitmap(pixels, w, h, 96d),
                    Stretch = Stretch.Fill,
                    Width = g.Width * 96d / 72d * scale,
                    Height = g.Height * 96d / 72d * scale
                };
                if (landscape) image.LayoutTransform = new RotateTransform(90d);
                var page = new FixedPage { Width = pw, Height = ph };
                // A grid filling the printable area centres the scaled image on the sheet.
                var grid = new Grid { Width = pw, Height = ph };
                grid.Children.Add(image);
                image.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                image.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                page.Children.Add(grid);
                var content = new PageContent();
                ((IAddChild)content).AddChild(page);
                doc.Pages.Add(content);
            }
            // The session name becomes the print job's title; the busy overlay stays up until this
            // call returns.
            pd.PrintDocument(doc.DocumentPaginator, s.Name);
        }
        catch (Exception e) { _feedback.Toast("Utskriften misslyckades: " + e.Message, ToastKind.Error); }
    }
}
