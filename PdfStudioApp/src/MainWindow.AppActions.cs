/*
 * Runs the main window's compress, export, sign-from-home, scan-import and e-mail actions on the
 * active session `S`. Each action gets the current PDF bytes, either through `CurrentBytesAsync`
 * or the session's build methods. It does the heavy work in `Task.Run` under a `_feedback.Busy`
 * indicator and reports the outcome with toasts or dialogs. When compression is done for a session
 * that has `Protection`, that protection is put back on the compressed bytes, so the output stays
 * protected. Page images and plain text come from Pdfium opening the bytes, and `OpenThenAsync`
 * chains a file pick and open before a follow-up action.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using PdfStudio.App.Controls;
using PdfStudio.App.Dialogs;
using PdfStudio.App.Services;
using PdfStudio.Core;
using PdfStudio.Core.Pdfium;
using PdfStudio.Core.Services;
using PdfStudio.Core.Writing;
using Microsoft.Win32;

namespace PdfStudio.App;

public partial class MainWindow
{
    // ========================================================= Compress / Export

    internal async Task<CompressResult?> CompressDialogAsync(CompressOptions? preset = null, string? savePath = null)
    {
        // With no active session there is nothing to do, and null tells the caller that nothing
        // was compressed.
        var s = S; if (s == null) return null;
        if (s.ReadOnly)
        {
            Dialog.Info(this, "Komprimera", "Dokumentet är skyddat och kan inte komprimeras. Öppna det med lösenordet först.", "info");
            return null;
        }

        // A non-null preset skips the level dialog. A null preset also turns on the "already well
        // compressed" check further down.
        CompressOptions? options = preset;
        if (options == null)
        {
            (CompressOptions value, string name, string hint)[] choices =
            {
                (CompressOptions.Small, "Minsta fil", "För e-post och webb. Bilder 100 dpi."),
                (CompressOptions.Balanced, "Balanserad (rekommenderas)", "Bra för att läsa och skriva ut. Bilder 150 dpi."),
                (CompressOptions.High, "Hög kvalitet", "Små förluster. Bilder 220 dpi."),
            };
            // Starts at Balanced to match the radio button checked at first. Each button's Checked
            // handler then overwrites it.
            var chosen = CompressOptions.Balanced;
            var panel = new StackPanel();
            panel.Children.Add(new TextBlock
            {
                Text = "Bilder i dokumentet görs mindre. Text, länkar och vektorgrafik påverkas inte. Originalet ändras inte – du sparar en ny fil.",
                TextWrapping = TextWrapping.Wrap,
                Foreground = Ui.Res("Muted"),
                Margin = new Thickness(0, 0, 0, 12),
            });
            foreach (var (value, name, hint) in choices)
            {
                var rb = new RadioButton { GroupName = "level", IsChecked = value == chosen, Margin = new Thickness(0, 4, 0, 4) };
                var v = value;
                rb.Checked += (_, _) => chosen = v;
                rb.Content = new StackPanel
                {
                    Margin = new Thickness(4, 0, 0, 0),
                    Children =
                    {
                        Ui.Text(name, 13.5, FontWeights.SemiBold),
                        Ui.Text(hint, 12.5, foreground: Ui.Res("Muted"), wrap: TextWrapping.Wrap),
                    },
                };
                panel.Children.Add(rb);
            }
            // The size is read from disk, so it is shown only when the file exists. It does not
            // include unsaved edits.
            if (s.FilePath != null && File.Exists(s.FilePath)) panel.Children.Add(Ui.Text("Nuvarande storlek: " + FormatSize(new FileInfo(s.FilePath).Length), 12.5, foreground: Ui.Res("Muted"), wrap: TextWrapping.Wrap));

            var r = Dialog.Show(this, "Komprimera PDF", panel, new[]
            {
                new DialogButton<bool>("Avbryt", false),
                new DialogButton<bool>("Komprimera…", true, "primary"),
            }, icon: "compress");
            // Cancel returns null, while every path after compression returns a result, even when
            // nothing gets saved.
            if (!r) return null;
            options = chosen;
        }

        // If `CurrentBytesAsync` yields null, the method stops here without showing its own
        // message.
        var bytes = await CurrentBytesAsync(s, "Förbereder…");
        if (bytes == null) return null;
        CompressResult result;
        try
        {
            using (_feedback.Busy("Komprimerar…"))
                result = await Task.Run(() => Compressor.Compress(bytes, options, WpfImageCodec.Instance));
            // Protection is added after compression, so the compressor works on unprotected bytes
            // and the saved copy keeps the session's protection.
            if (s.Protection != null) result = result with { Bytes = PdfEngine.Protect(result.Bytes, s.Protection) };
        }
        catch (Exception ex)
        {
            // Any exception from compressing or protecting becomes an error toast and a null
            // result.
            _feedback.Toast("Komprimeringen misslyckades: " + ex.Message, ToastKind.Error);
            return null;
        }

        // The baseline is the file's size on disk only when the file exists and has no unsaved
        // changes. Otherwise it is the compressor's own `OriginalSize`.
        var originalSize = s.FilePath != null && File.Exists(s.FilePath) && !s.Dirty ? new FileInfo(s.FilePath).Length : result.OriginalSize;
        // Less than 3% gain counts as not worth saving. For example, a baseline of 1,000,000 bytes
        // and a result of 975,000 bytes is at or above 970,000, so nothing is saved. With a preset
        // this check is skipped and the result is always written.
        if (result.Size >= originalSize * 0.97 && preset == null)
        {
            Dialog.Info(this, "Komprimera PDF", "Dokumentet är redan väl komprimerat (" + FormatSize(originalSize) + "). Det går inte att göra det märkbart mindre utan att försämra texten.", "info");
            return result;
        }

        // An explicit `savePath` skips the picker. Otherwise the suggested name is "<name>
        // (komprimerad).pdf" in the folder of the suggested save path.
        var target = savePath ?? PickSavePath(Path.Combine(Path.GetDirectoryName(SuggestedSavePath(s)) ?? "", Path.GetFileNameWithoutExtension(s.Name) + " (komprimerad).pdf"), "Spara komprimerad kopia");
        // A cancelled picker or a failed write still returns the result, not null.
        if (target == null) return result;
        if (!WriteFile(target, result.Bytes, out var err))
        {
            _feedback.Toast("Kunde inte spara: " + err, ToastKind.Error);
            return result;
        }
        // Shrinking 4,000,000 bytes to 1,000,000 gives 1 - 0.25 = 0.75, which the `P0` format
        // shows as 75%. A zero baseline gives 0 so there is no division by zero.
        var percent = originalSize == 0 ? 0 : 1 - (double)result.Size / originalSize;
        var saved = target;
        // Callers that pass `savePath` get no success toast. Only an interactive save shows one.
        if (savePath == null)
            _feedback.Toast($"Klart! {FormatSize(originalSize)} → {FormatSize(result.Size)} ({percent:P0} mindre).", ToastKind.Success, ("Öppna", () => _ = OpenPathsAsync(new[] { saved })), 10);
        return result;
    }

    private async Task ExportDialogAsync()
    {
        var s = S; if (s == null) return;
        // `refresh: true` checks again each time the dialog opens whether a Word converter exists.
        // Without one, PNG is preselected and the Word row is disabled.
        var canWord = Converter.CanExportWord(refresh: true);
        var kind = canWord ? "docx" : "png";
        var panel = new StackPanel();
        // Adds one radio button whose Checked handler writes its value into the captured `kind`,
        // which the switch below reads.
        void Row(string value, string label, string hint, bool enabled)
        {
            var rb = new RadioButton { GroupName = "kind", IsChecked = value == kind, IsEnabled = enabled, Margin = new Thickness(0, 4, 0, 2) };
            rb.Checked += (_, _) => kind = value;
            rb.Content = new StackPanel
            {
                Margin = new Thickness(4, 0, 0, 0),
                Children =
                {
                    Ui.Text(label, 13.5, FontWeights.SemiBold),
                    Ui.Text(hint, 12.5, foreground: Ui.Res("Muted"), wrap: TextWrapping.Wrap),
                },
            };
            panel.Children.Add(rb);
        }
        Row("docx", "Word-dokument (.docx)", canWord ? "Redigerbar text. Layouten blir så lik originalet som möjligt." : "Kräver Microsoft Word eller LibreOffice på datorn.", canWord);
        Row("png", "Bilder (PNG)", "En bild per sida, skarp text. Bra för presentationer.", true);
        Row("jpg", "Bilder (JPEG)", "En bild per sida, mindre filer. Bra för foton och skannade sidor.", true);
        Row("txt", "Text (.txt)", "Bara texten, utan formatering.", true);

        // Each item's `Tag` holds the dpi as an int, which the image branch unboxes. The first
        // entry, 150 dpi, is the default.
        var dpi = new ComboBox { Width = 200, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(24, 6, 0, 0) };
        foreach (var (value, name) in new[] { (150, "Normal upplösning (150 dpi)"), (300, "Hög upplösning (300 dpi)"), (96, "Skärm (96 dpi)") })
            dpi.Items.Add(new ComboBoxItem { Content = name, Tag = value });
        dpi.SelectedIndex = 0;
        panel.Children.Add(Ui.Text("Upplösning för bilder", 12.5, foreground: Ui.Res("Muted")));
        panel.Children.Add(dpi);
        if (s.Pages.Count > 1 && s.SelectedPages.Count == 0)
            panel.Children.Add(new TextBlock { Text = "Hela dokumentet exporteras.", Foreground = Ui.Res("Faint"), Margin = new Thickness(0, 10, 0, 0) });

        var ok = Dialog.Show(this, "Exportera", panel, new[]
        {
            new DialogButton<bool>("Avbryt", false),
            new DialogButton<bool>("Exportera…", true, "primary"),
        }, icon: "export");
        if (!ok) return;

        var bytes = await CurrentBytesAsync(s, "Förbereder…");
        if (bytes == null) return;
        var baseName = Path.GetFileNameWithoutExtension(s.Name);
        // Defaults to the document's folder, or to My Documents for a session without a file path.
        var startDir = s.FilePath != null ? Path.GetDirectoryName(s.FilePath)! : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        try
        {
            switch (kind)
            {
                case "docx":
                {
                    var dlg = new SaveFileDialog { Filter = Loc.Filter("Word-dokument (*.docx)|*.docx"), FileName = baseName + ".docx", InitialDirectory = startDir };
                    // Closing the save dialog ends the whole export silently.
                    if (dlg.ShowDialog(this) != true) return;
                    // The converter takes a file path, so the bytes go to a uniquely named temp
                    // PDF. The `finally` deletes it even if conversion throws, and ignores errors
                    // from the delete itself.
                    var tmp = Path.Combine(Path.GetTempPath(), $"pdfstudio-{Guid.NewGuid():N}.pdf");
                    try
                    {
                        await File.WriteAllBytesAsync(tmp, bytes);
                        using (_feedback.Busy("Skapar Word-dokument… (kan ta en stund)"))
                            await Converter.ToWordAsync(tmp, dlg.FileName);
                    }
                    finally { try { File.Delete(tmp); } catch { } }
                    var path = dlg.FileName;
                    _feedback.Toast("Word-dokumentet är klart.", ToastKind.Success, ("Öppna", () => OpenExternally(path)), 10);
                    break;
                }
                case "txt":
                {
                    var dlg = new SaveFileDialog { Filter = Loc.Filter("Textfil (*.txt)|*.txt"), FileName = baseName + ".txt", InitialDirectory = startDir };
                    if (dlg.ShowDialog(this) != true) return;
                    string text;
                    using (_feedback.Busy("Hämtar text…"))
                        text = await Task.Run(() =>
                        {
                            // Opened with a null password on the worker thread and disposed as
                            // soon as the text has been extracted.
                            using var doc = PdfiumDocument.Open(bytes, null);
                            return PdfiumTextExtractor.ExtractAll(doc);
                        });
                    // Text that is only whitespace counts as none, so no file is written and the
                    // user is pointed to OCR.
                    if (string.IsNullOrWhiteSpace(text))
                    {
                        Dialog.Info(this, "Exportera text", "Dokumentet innehåller ingen text som går att läsa ut. Är det skannat? Kör ”Känn igen text (OCR)” först.", "info");
                        return;
                    }
                    // `UTF8Encoding(true)` writes a byte-order mark so that text editors detect
                    // UTF-8.
                    await File.WriteAllTextAsync(dlg.FileName, text, new System.Text.UTF8Encoding(true));
                    var path = dlg.FileName;
                    _feedback.Toast("Texten sparades.", ToastKind.Success, ("Öppna", () => OpenExternally(path)), 8);
                    break;
                }
                default: // png / jpg – one image per page
                {
                    var folder = PickFolder("Välj mapp för bilderna", startDir);
                    if (folder == null) return;
                    // Reads back the int stored in the selected item's `Tag`.
                    var ptDpi = (int)((ComboBoxItem)dpi.SelectedItem).Tag;
                    var jpg = kind == "jpg";
                    var count = await ExportImagesAsync(bytes, folder, baseName, ptDpi, jpg);
                    _feedback.Toast($"{count} {(count == 1 ? "bild" : "bilder")} sparades.", ToastKind.Success, ("Visa i mapp", () => ShowInFolder(folder)), 10);
                    break;
                }
            }
        }
        catch (NoConverterException)
        {
            // Raised when no Word converter is found; this gives an install hint instead of the
            // generic error toast.
            Dialog.Info(this, "Exportera", "Det finns inget program som kan skapa Word-dokument. Installera Microsoft Word eller LibreOffice (gratis).", "info");
        }
        catch (Exception ex)
        {
            _feedback.Toast("Exporten misslyckades: " + ex.Message, ToastKind.Error);
        }
    }

    /// <summary>
    /// Renders every page to a PNG or JPEG file in `folder` and returns the page count.
    /// </summary>
    internal async Task<int> ExportImagesAsync(byte[] pdfBytes, string folder, string baseName, int dpi, bool jpg)
    {
        // `using var` keeps the busy indicator up until the awaited rendering has finished.
        using var busy = _feedback.Busy("Skapar bilder…");
        return await Task.Run(() =>
        {
            using var doc = PdfiumDocument.Open(pdfBytes, null);
            var n = doc.PageCount;
            // Page numbers are zero-padded to at least two digits: 9 pages give "01" to "09", and
            // 120 pages give "001" to "120".
            var digits = Math.Max(2, n.ToString().Length);
            for (var i = 0; i < n; i++)
            {
                var g = doc.GetGeometry(i);
                // Page geometry is in points, 72 per inch. An A4 page of 595×842 points at 150 dpi
                // becomes 1240×1754 pixels.
                var w = Math.Max(1, (int)Math.Round(g.Width / 72.0 * dpi));
                var h = Math.Max(1, (int)Math.Round(g.Height / 72.0 * dpi));
                // Caps each image at about 40 million pixels. For 10000×8000 (80 million), the
                // scale is about 0.707, which gives 7071×5656 with the aspect ratio kept. Pages
                // under the cap keep their size.
                var scale = Math.Sqrt(40_000_000d / ((double)w * h));
                if (scale < 1) { w = (int)(w * scale); h = (int)(h * scale); }
                var bgra = doc.Render(i, w, h, 0, annotations: true);
                var data = jpg ? WpfImageCodec.EncodeJpegFile(w, h, bgra, dpi) : WpfImageCodec.EncodePng(w, h, bgra, dpi);
                // A one-page document uses the bare base name; otherwise names look like "name –
                // sida 03". `WriteAllBytes` overwrites existing files with the same name.
                var name = n == 1 ? baseName : $"{baseName} – sida {(i + 1).ToString().PadLeft(digits, '0')}";
                File.WriteAllBytes(Path.Combine(folder, name + (jpg ? ".jpg" : ".png")), data);
                // `done` is copied so each queued update shows its own count. `BeginInvoke` moves
                // the progress update to the UI thread because this loop runs on a worker.
                var done = i + 1;
                Dispatcher.BeginInvoke(() => busy.Update($"Skapar bilder… {done} av {n}", (double)done / n));
            }
            return n;
        });
    }

    private void OpenExternally(string path)
    {
        // Shell execution opens the file in the program associated with its type; a failure
        // becomes an error toast.
        try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
        catch (Exception ex) { _feedback.Toast("Kunde inte öppna: " + ex.Message, ToastKind.Error); }
    }

    // ========================================================= Sign / scan / e-mail

    private async Task OpenThenAsync(string title, Func<Task> then)
    {
        // Only the first picked file is opened and checked.
        var files = PickFiles("PDF-dokument (*.pdf)|*.pdf", title);
        if (files.Length == 0) return;
        await OpenPathsAsync(new[] { files[0] });
        // The follow-up runs only if the active session is the picked file, newly opened or brought
        // forward. If opening failed, it is skipped, even with another document open.
        if (S?.FilePath is { } open && string.Equals(Path.GetFullPath(open), Path.GetFullPath(files[0]), StringComparison.OrdinalIgnoreCase)) await then();
    }

    /// <summary>Startvyns ”Signera dokument”: välj sedan en PDF och placera signaturen.</summary>
    private async Task SignFromHomeAsync()
    {
        await OpenThenAsync("Välj PDF att signera", async () =>
        {
            // Switches to view mode before placing. The first stored signature is used if there is
            // one; otherwise a new signature is created.
            SetMode(Mode.View);
            var saved = SignatureStore.Load();
            if (saved.Count > 0) BeginPlaceSignature(saved[0].Image);
            else CreateSignature();
            // Lets the lambda return a Task, as `OpenThenAsync` expects.
            await Task.CompletedTask;
        });
    }

    internal async Task<DocumentSession> OpenScannedPagesAsync(List<(int width, int height, byte[] bgra, double dpiX, double dpiY)> pages)
    {
        DocumentSession s;
        using (_feedback.Busy("Skapar PDF…"))
        {
            // The scanned images are combined into one PDF and compressed with the High preset,
            // all on a background task.
            var bytes = await Task.Run(() => Compressor.Compress(
                PdfEngine.ImagesToPdf(pages, false),
                CompressOptions.High, WpfImageCodec.Instance).Bytes);
            // The name comes from the local time the scan is imported.
            var name = $"Skannat {DateTime.Now:yyyy-MM-dd HH.mm}.pdf";
            s = DocumentSession.Open(bytes, name);
            s.SuggestedPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), name);
            // Marked dirty so the new document counts as unsaved until the user saves it.
            s.Dirty = true;
        }
        AddSession(s);

        // OCR runs quietly over every page, and the word count it returns decides which toast is
        // shown.
        var words = await RunOcrAsync(onlyPagesWithoutText: false, quiet: true);
        _feedback.Toast(words > 0
            ? $"Skanningen är klar och texten är sökbar ({words} ord). Glöm inte att spara."
            : "Skanningen är klar. Glöm inte att spara.", ToastKind.Success, null, 8);
        return s;
    }

    private async Task EmailAsync()
    {
        var s = S;
        if (s == null) return;
        // Unapplied redaction marks still leave the content underneath readable, so sending needs
        // an explicit confirmation.
        if (s.RedactionCount > 0)
        {
            if (!Dialog.Confirm(this, "Ej verkställd maskering", $"Dokumentet har {s.RedactionCount} maskeringsmarkeringar som inte har verkställts. Innehållet under dem är fortfarande läsbart för mottagaren. Skicka ändå?", "Skicka ändå", "danger", "alert"))
                return;
        }
        byte[] toSend;
        try
        {
            using (_feedback.Busy("Förbereder e-post…"))
                toSend = await Task.Run(() => s.ReadOnly ? s.OriginalBytes : s.BuildBytesForSave());
        }
        catch (Exception ex)
        {
            _feedback.Toast("Det gick inte: " + ex.Message, ToastKind.Error);
            return;
        }
        // De flesta e-postservrar stöder inte stora bilagor (ofta 10 MB).
        if (toSend.Length > 8L * 1024 * 1024 && !s.ReadOnly)
        {
            var choice = Dialog.Show(this, "Stor fil", "Filen är " + FormatSize(toSend.Length) + ". Många e-postservrar tar inte emot så stora bilagor. Vill du komprimera den först?", new[]
            {
                new DialogButton<string>("Avbryt", "cancel"),
                new DialogButton<string>("Skicka som den är", "asis"),
                new DialogButton<string>("Komprimera och skicka", "compress", "primary"),
            }, "cancel", 500, icon: "mail");
            if (choice == "cancel") return;
            if (choice == "compress")
            {
                try
                {
                    using (_feedback.Busy("Komprimerar…"))
                    {
                        // Compresses from `BuildBytes` with the Small preset, then puts the
                        // session's protection back so the attachment stays protected.
                        var plain = await Task.Run(() => s.BuildBytes());
                        var small = await Task.Run(() => Compressor.Compress(plain, CompressOptions.Small, WpfImageCodec.Instance));
                        toSend = s.Protection != null ? PdfEngine.Protect(small.Bytes, s.Protection) : small.Bytes;
                    }
                }
                catch (Exception ex)
                {
                    _feedback.Toast("Det gick inte: " + ex.Message, ToastKind.Error);
                    return;
                }
            }
        }
        // Each send gets its own temp subfolder, named from the first 8 hex characters of a GUID,
        // so the file can keep the document's name.
        var dir = Path.Combine(Path.GetTempPath(), "PdfStudio-epost", Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dir);
        var name = Path.GetFileNameWithoutExtension(s.Name);
        // Characters not allowed in file names become '_', so "a:b" turns into "a_b".
        foreach (var c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
        var file = Path.Combine(dir, name + ".pdf");
        await File.WriteAllBytesAsync(file, toSend);

        MailResult outcome;
        using (_feedback.Busy("Öppnar e-postprogrammet…"))
        {
            // Any exception from composing is treated as no mail program, which leads to the
            // Explorer fallback below.
            try { outcome = await Mail.ComposeAsync(file, name); }
            catch { outcome = MailResult.NoMailProgram; }
        }
        if (outcome == MailResult.NoMailProgram)
        {
            ShowInFolder(file);
            Dialog.Info(this, "Skicka med e-post",
                "Inget e-postprogram kunde öppnas automatiskt (nya Outlook och webbmejl stöder inte det). Filen visas nu i Utforskaren – dra den till ditt mejl för att bifoga den.", "mail");
        }
    }
}
