/*
 * Opens files and scanner output as document sessions. OpenPathsAsync handles each path in turn. A
 * path already open is only activated. A PDF is read, unlocked through a password prompt,
 * registered, added to recents, resumed at its last page and given at most one notice. Any other
 * file is converted to PDF bytes and opened as a new unsaved session. ScanAsync repeats the
 * scanner's acquire dialog, decodes each saved image into pages in a temporary folder, deletes the
 * folder, and then hands any pages to OpenScannedPagesAsync.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using PdfStudio.App.Controls;
using PdfStudio.App.Dialogs;
using PdfStudio.Core;
using PdfStudio.Core.Pdfium;
using PdfStudio.Core.Services;

namespace PdfStudio.App;

public partial class MainWindow
{
    private async Task OpenPathsAsync(string[] paths)
    {
        foreach (var p in paths)
        {
            // Both sides go through Path.GetFullPath, so relative and absolute forms of one file
            // match. Sessions without a FilePath, such as converted ones, never match.
            var existing = _sessions.FirstOrDefault(s => s.FilePath is not null && string.Equals(Path.GetFullPath(s.FilePath), Path.GetFullPath(p), StringComparison.OrdinalIgnoreCase));
            if (existing is not null) { Activate(existing); continue; }
            var label = Path.GetFileName(p);
            try
            {
                if (Converter.KindOf(p) == DocKind.Pdf)
                {
                    byte[] bytes;
                    // The busy indicator is disposed when the read finishes, including when it
                    // throws.
                    using (_feedback.Busy("Läser in…")) bytes = await File.ReadAllBytesAsync(p);
                    var s = OpenSessionWithPassword(bytes, label);
                    // A null session is skipped silently and the loop moves on to the next path.
                    if (s is null) continue;
                    s.FilePath = p;
                    AddSession(s);
                    Settings.AddRecent(p);
                    // Återuppta på den sida du var på sist
                    ResumeAtLastPage(s);
                    // Only the first true condition shows a toast, in this order: read-only, form
                    // fields, scanned look, signatures. A signed form therefore shows only the
                    // form notice.
                    if (s.ReadOnly) _feedback.Toast("Dokumentet är skyddat. Du kan läsa och skriva ut det, men inte ändra det.", ToastKind.Warning, null, 7);
                    else if (s.Fields.Count > 0) _feedback.Toast($"Dokumentet är ett formulär med {s.Fields.Count} fält. Klicka i fälten för att fylla i – värdena sparas i PDF:en.", ToastKind.Info, null, 8);
                    else if (s.Pages.Count > 0 && s.Pages.Take(3).All(s.NeedsOcr))
                        _feedback.Toast("Dokumentet verkar vara skannat och saknar text. Vill du känna igen texten så att den går att söka i och maskera?", ToastKind.Info, ("Känn igen text", () => RunOcrAsync(true)), 12);
                    else if (s.HasSignatures) _feedback.Toast("Dokumentet är digitalt signerat. Ändringar gör signaturen ogiltig.", ToastKind.Warning, null, 7);
                }
                else
                {
                    byte[] pdfBytes;
                    using (_feedback.Busy($"Skapar PDF från {label}…")) pdfBytes = await FileToPdfBytesAsync(p);
                    var s = DocumentSession.Open(pdfBytes, Path.GetFileNameWithoutExtension(p) + ".pdf", null);
                    // The converted session has no FilePath. It gets a proposed save path and is
                    // marked dirty, so it is treated as unsaved.
                    s.SuggestedPath = UniquePdfPath(p, null);
                    s.Dirty = true;
                    AddSession(s);
                }
            }
            catch (ConversionException ex)
            {
                // Both catch blocks let the loop continue, so one failing file does not stop the
                // remaining paths.
                ShowConversionError(ex, p);
            }
            catch (Exception ex) { _feedback.Toast($"Kunde inte öppna {label}: {ex.Message}", ToastKind.Error); }
        }
    }

    private async Task ScanAsync()
    {
        // A null result means the WIA ProgID is not registered on this machine.
        var wiaType = System.Type.GetTypeFromProgID("WIA.CommonDialog");
        if (wiaType is null)
        {
            Dialog.Info(this, "Skanna", "Windows skannerstöd (WIA) finns inte på den här datorn.", "alert");
            return;
        }
        // Each entry holds pixel size, BGR pixel bytes and page size in points.
        var pages = new List<(int Width, int Height, byte[] Bgr, double WidthPt, double HeightPt)>();
        var tmp = System.IO.Directory.CreateTempSubdirectory("pdfstudio-scan-").FullName;
        try
        {
            dynamic dlg = Activator.CreateInstance(wiaType)!;
            while (true)
            {
                dynamic image;
                // Only the HResult in the filter is reported as a missing scanner. Any other COM
                // error reaches the outer catch.
                try { image = dlg.ShowAcquireImage(1, 1, 0x00020000, WiaFormatJpeg, false, true, false); }
                catch (System.Runtime.InteropServices.COMException ex) when (ex.HResult == -2145320939)
                {
                    Dialog.Info(this, "Skanna", "Ingen skanner hittades. Kontrollera att skannern är ansluten och påslagen och att Windows känner igen den (Inställningar → Bluetooth och enheter → Skrivare och skannrar).", "alert");
                    return;
                }
                // A null image ends the loop and keeps the pages scanned so far.
                if (image is null) break;
                // Files are numbered from the page count, e.g. after two pages the next file is
                // sida3 with the scanner's extension.
                string file = Path.Combine(tmp, $"sida{pages.Count + 1}.{(string)image.FileExtension}");
                image.SaveFile(file);
                System.Runtime.InteropServices.Marshal.FinalReleaseComObject(image);
                // Pages are decoded into memory here, so the temporary folder can be deleted
                // afterwards.
                pages.AddRange(Controls.Ui.DecodeImage(file));
                // "Klar" returns false and ends scanning; the primary button returns true and
                // loops.
                var again = Dialog.Show(this, "Skanna", $"{pages.Count} {(pages.Count == 1 ? "sida skannad" : "sidor skannade")}. Lägg i nästa sida om du vill skanna fler.", new[]
                {
                    new DialogButton<bool>("Klar", false),
                    new DialogButton<bool>("Skanna en sida till", true, "primary"),
                }, width: 460, icon: "scan");
                if (!again) break;
            }
        }
        catch (Exception ex)
        {
            // Any failure discards the pages already scanned, because the method returns before
            // opening them.
            _feedback.Toast($"Skanningen misslyckades: {ex.Message}", ToastKind.Error);
            return;
        }
        finally
        {
            // Cleanup also runs on the early return after the missing-scanner dialog. Deletion
            // errors are ignored.
            try { Directory.Delete(tmp, recursive: true); } catch { }
        }
        if (pages.Count == 0) return;
        await OpenScannedPagesAsync(pages);
    }
}
