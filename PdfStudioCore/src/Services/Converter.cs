/*
 * Turns documents into PDF bytes, and PDFs into .docx files, by driving locally installed
 * converters: Microsoft Office applications through COM automation on Windows, or a headless
 * LibreOffice soffice process on any platform. Both public conversion paths copy the input into a
 * fresh temp directory under a fixed base name, try the available tools in order, collect each
 * failing tool's message, and delete the directory afterwards. Tool availability is probed by
 * GetInfo and cached in a static field until a caller asks for a refresh. COM calls run on a
 * dedicated STA background thread, while LibreOffice runs with its own profile under a
 * three-minute limit.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace PdfStudio.Core.Services;

/// <summary>
/// Converts other document formats to PDF, including Excel and PowerPoint via Microsoft Office.
/// Strategy: Word first for Word documents, LibreOffice first for OpenDocument files
/// (.odt/.ott/.ods/.odp/.odg). Fallback to the other tool. Graceful if neither is available.
/// </summary>
public static class Converter
{
    /// <summary>
    /// True when Word is registered or a LibreOffice executable was found; passing refresh
    /// re-probes and replaces the cached result that every other method also reads.
    /// </summary>
    public static bool CanExportWord(bool refresh = false)
    {
        var info = GetInfo(refresh);
        return info.Word || info.LibreOffice is not null;
    }

    /// <summary>PDF → .docx via Microsoft Word or LibreOffice (Draw imports PDF).</summary>
    public static async Task ToWordAsync(string pdfPath, string docxPath, CancellationToken ct = default)
    {
        var info = GetInfo();
        var errors = new List<string>();
        // A per-call temp directory plus the fixed name dokument.pdf means the output path of
        // either tool is known in advance. The tools only ever touch this copy, never the caller's
        // file.
        var dir = Directory.CreateTempSubdirectory("pdfstudio-").FullName;
        try
        {
            var safe = Path.Combine(dir, "dokument.pdf");
            File.Copy(pdfPath, safe);
            // Word is tried first. On failure its message is recorded, preferring the inner
            // exception's message, and control falls through to LibreOffice.
            if (info.Word && OperatingSystem.IsWindows())
            {
                try
                {
                    var outFile = Path.Combine(dir, "dokument.docx");
                    await RunSta(() => WordFromPdf(safe, outFile));
                    File.Copy(outFile, docxPath, true);
                    return;
                }
                catch (Exception ex)
                {
                    errors.Add("Word: " + (ex.InnerException?.Message ?? ex.Message));
                }
            }
            if (info.LibreOffice is not null)
            {
                try
                {
                    // LibreOffice opens the PDF with its PDF import filter and writes
                    // dokument.docx next to the input copy. Cancellation is excluded by the filter
                    // below, so it propagates instead of being collected.
                    var produced = await RunLibreOfficeAsync(
                        info.LibreOffice,
                        ["--infilter=writer_pdf_import", "--convert-to", "docx:MS Word 2007 XML", "--outdir", dir, safe],
                        Path.Combine(dir, "dokument.docx"), ct);
                    File.Copy(produced, docxPath, true);
                    return;
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    errors.Add(ex.Message);
                }
            }
        }
        finally
        {
            // The finally block runs after the successful returns too, which is why the result is
            // copied out to docxPath before returning. A failed delete is ignored and leaves the
            // directory behind.
            try { Directory.Delete(dir, true); } catch { /* ignore */ }
        }
        // The errors list is empty only when no tool was attempted, which yields
        // NoConverterException. For example, Word failing with "A" and LibreOffice with "B" gives
        // the message "Word: A | B".
        if (errors.Count > 0)
            throw new InvalidOperationException(string.Join(" | ", errors));
        throw new NoConverterException();
    }

    /// <summary>
    /// Runs the work on a new thread marked STA on Windows, as COM automation of Office needs a
    /// single-threaded apartment. The thread is a background thread so it cannot keep the process
    /// alive. Any exception is handed to the returned task for the awaiter. The work takes no
    /// cancellation token and cannot be cancelled.
    /// </summary>
    private static Task RunSta(Action work)
    {
        var tcs = new TaskCompletionSource();
        var thread = new Thread(() =>
        {
            try { work(); tcs.SetResult(); }
            catch (Exception ex) { tcs.SetException(ex); }
        });
        if (OperatingSystem.IsWindows()) thread.SetApartmentState(ApartmentState.STA);
        thread.IsBackground = true;
        thread.Start();
        return tcs.Task;
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static void WordFromPdf(string pdf, string docx)
    {
        // Word opens the PDF copy itself and saves it with format code 16. The document is closed
        // without saving changes, and Word quits even when the save fails.
        dynamic word = CreateCom("Word.Application");
        try
        {
            word.Visible = false;
            word.DisplayAlerts = 0;
#pragma warning disable CA1416
            dynamic doc = word.Documents.Open(pdf, false, false, false);
            try
            {
                doc.SaveAs2(docx, 16);
            }
            finally
            {
                doc.Close(0);
                Release(doc);
#pragma warning restore CA1416
            }
            // A save that returns without creating the file becomes an explicit error, which sends
            // ToWordAsync on to LibreOffice.
            if (!File.Exists(docx))
                throw new InvalidOperationException("Word skapade inget dokument");
        }
        finally
        {
            // Quit is guarded so that a failing Quit cannot replace the exception already
            // propagating from the try block.
            try { word.Quit(); } catch { /* ignore */ }
            Release(word);
        }
    }

    /// <summary>
    /// Maps an extension without its dot, case-insensitively, to the kind that picks the Office
    /// application and the LibreOffice export filter. Text, RTF and HTML count as Word, and CSV
    /// counts as Excel.
    /// </summary>
    private static readonly Dictionary<string, DocKind> Kinds = new(StringComparer.OrdinalIgnoreCase)
    {
        ["pdf"] = DocKind.Pdf,
        ["doc"] = DocKind.Word, ["docx"] = DocKind.Word, ["docm"] = DocKind.Word,
        ["dot"] = DocKind.Word, ["dotx"] = DocKind.Word,
        ["odt"] = DocKind.Word, ["ott"] = DocKind.Word, ["rtf"] = DocKind.Word,
        ["txt"] = DocKind.Word, ["wpd"] = DocKind.Word, ["wps"] = DocKind.Word,
        ["htm"] = DocKind.Word, ["html"] = DocKind.Word,
        ["xls"] = DocKind.Excel, ["xlsx"] = DocKind.Excel, ["xlsm"] = DocKind.Excel,
        ["ods"] = DocKind.Excel, ["csv"] = DocKind.Excel,
        ["ppt"] = DocKind.PowerPoint, ["pptx"] = DocKind.PowerPoint, ["pps"] = DocKind.PowerPoint,
        ["ppsx"] = DocKind.PowerPoint, ["odp"] = DocKind.PowerPoint,
        ["odg"] = DocKind.Draw, ["vsd"] = DocKind.Draw, ["vsdx"] = DocKind.Draw, ["svg"] = DocKind.Draw,
        ["png"] = DocKind.Image, ["jpg"] = DocKind.Image, ["jpeg"] = DocKind.Image, ["gif"] = DocKind.Image,
        ["bmp"] = DocKind.Image, ["tif"] = DocKind.Image, ["tiff"] = DocKind.Image, ["webp"] = DocKind.Image,
    };

    /// <summary>
    /// ".DOCX" becomes "DOCX" and maps to Word. A path with no extension looks up "" and gives
    /// Unknown, which ToPdfAsync still hands to LibreOffice using the writer export.
    /// </summary>
    public static DocKind KindOf(string path)
        => Kinds.TryGetValue(Path.GetExtension(path).TrimStart('.'), out var kind) ? kind : DocKind.Unknown;

    /// <summary>
    /// Yields every key except "pdf", without dots, evaluated lazily over the dictionary.
    /// </summary>
    public static IEnumerable<string> ConvertibleExtensions => Kinds.Keys.Where(k => k != "pdf");

    /// <summary>
    /// Null until the first GetInfo call, and shared by all conversion methods.
    /// </summary>
    private static ConverterInfo? _info;

    /// <summary>
    /// Office applications count as present when their ProgID is registered; none is started here.
    /// Off Windows all three flags stay false.
    /// </summary>
    public static ConverterInfo GetInfo(bool refresh = false)
    {
        if (_info is not null && !refresh) return _info;
        bool word = false, excel = false, ppt = false;
        if (OperatingSystem.IsWindows())
        {
            word = Type.GetTypeFromProgID("Word.Application") is not null;
            excel = Type.GetTypeFromProgID("Excel.Application") is not null;
            ppt = Type.GetTypeFromProgID("PowerPoint.Application") is not null;
        }
        _info = new ConverterInfo(word, excel, ppt, FindLibreOffice());
        return _info;
    }

    /// <summary>
    /// On Windows the registry install path is checked first, then each Program Files variable, and
    /// the first existing soffice.exe wins. PATH is not searched on Windows. Elsewhere the macOS
    /// bundle path is tried first, then each PATH entry for soffice and then libreoffice.
    /// </summary>
    public static string? FindLibreOffice()
    {
        if (OperatingSystem.IsWindows())
        {
            var candidates = new List<string>();
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\LibreOffice\UNO\InstallPath");
                if (key?.GetValue(null) is string dir) candidates.Add(Path.Combine(dir, "soffice.exe"));
            }
            catch { /* ignore */ }
            foreach (var env in new[] { "ProgramFiles", "ProgramFiles(x86)", "ProgramW6432" })
            {
                var pf = Environment.GetEnvironmentVariable(env);
                if (!string.IsNullOrEmpty(pf)) candidates.Add(Path.Combine(pf, "LibreOffice", "program", "soffice.exe"));
            }
            return candidates.FirstOrDefault(File.Exists);
        }
        if (OperatingSystem.IsMacOS() && File.Exists("/Applications/LibreOffice.app/Contents/MacOS/soffice"))
            return "/Applications/LibreOffice.app/Contents/MacOS/soffice";
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
            foreach (var name in new[] { "soffice", "libreoffice" })
            {
                var p = Path.Combine(dir, name);
                if (File.Exists(p)) return p;
            }
        return null;
    }

    /// <summary>Converts any supported file to PDF bytes, trying the tools in the order given by the preference.</summary>
    public static async Task<byte[]> ToPdfAsync(
        string input, ConverterPreference pref = ConverterPreference.Auto,
        CancellationToken ct = default, bool pdfA = false)
    {
        var kind = KindOf(input);
        // A PDF input is returned unchanged without checking for any tool.
        if (kind == DocKind.Pdf) return await File.ReadAllBytesAsync(input, ct);
        var info = GetInfo();
        // Office is usable only when the application matching the kind is registered. Draw, Image
        // and Unknown inputs can only go to LibreOffice.
        bool officeOk = kind == DocKind.Word && info.Word
            || kind == DocKind.Excel && info.Excel
            || kind == DocKind.PowerPoint && info.PowerPoint;
        var ext = Path.GetExtension(input).ToLowerInvariant();
        bool wantLo = ext is ".odt" or ".ods" or ".odp" or ".odg" or ".ott";
        // Under Auto, OpenDocument inputs try LibreOffice first. For example, "Report.ODS" lowers
        // to ".ods", so LibreOffice runs first and Excel second, if Excel is registered.
        var order = pref switch
        {
            ConverterPreference.Office => new[] { "office", "lo" },
            ConverterPreference.LibreOffice => new[] { "lo", "office" },
            _ => wantLo ? new[] { "lo", "office" } : new[] { "office", "lo" },
        };
        var errors = new List<string>();
        var dir = Directory.CreateTempSubdirectory("pdfstudio-").FullName;
        try
        {
            // The extension is kept so each tool still recognises the format, and the output
            // becomes dokument.pdf in the same directory.
            var safe = Path.Combine(dir, "dokument" + ext);
            File.Copy(input, safe);
            foreach (var tool in order)
            {
                try
                {
                    // A tool that is unavailable is skipped without adding an error. When both are
                    // skipped, the result is NoConverterException rather than an error list.
                    if (tool == "office" && officeOk && OperatingSystem.IsWindows())
                    {
                        var produced = await ConvertWithOfficeAsync(safe, kind, dir, pdfA);
                        return await File.ReadAllBytesAsync(produced, ct);
                    }
                    if (tool == "lo" && info.LibreOffice is not null)
                    {
                        var produced = await ConvertWithLibreOfficeAsync(info.LibreOffice, safe, dir, kind, pdfA, ct);
                        return await File.ReadAllBytesAsync(produced, ct);
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    errors.Add(ex.Message);
                }
            }
        }
        finally
        {
            try { Directory.Delete(dir, true); } catch { /* ignore */ }
        }
        if (errors.Count > 0)
            throw new InvalidOperationException(string.Join(" | ", errors));
        throw new NoConverterException();
    }

    private static Task<string> ConvertWithOfficeAsync(string input, DocKind kind, string outDir, bool pdfA)
    {
        // Office output goes into the temp directory as the input's base name plus .pdf. The
        // default branch handles Word kinds, and pdfA affects only Word.
        var output = Path.Combine(outDir, Path.GetFileNameWithoutExtension(input) + ".pdf");
        var tcs = new TaskCompletionSource<string>();
        var thread = new Thread(() =>
        {
            try
            {
                switch (kind)
                {
                    case DocKind.Excel: ExcelToPdf(input, output); break;
                    case DocKind.PowerPoint: PowerPointToPdf(input, output); break;
                    default: WordToPdf(input, output, pdfA); break;
                }
                if (!File.Exists(output)) throw new InvalidOperationException("Office skapade ingen PDF");
                tcs.SetResult(output);
            }
            catch (Exception ex)
            {
                // Every failure, including a missing output file, is wrapped with an "Office: "
                // prefix, which keeps tool errors apart in the joined message.
                tcs.SetException(new InvalidOperationException("Office: " + (ex.InnerException?.Message ?? ex.Message)));
            }
        });
        if (OperatingSystem.IsWindows()) thread.SetApartmentState(ApartmentState.STA);
        thread.IsBackground = true;
        thread.Start();
        return tcs.Task;
    }

    /// <summary>
    /// Throws when the ProgID is not registered, so a stale cached GetInfo result surfaces here as
    /// an ordinary conversion error.
    /// </summary>
    private static object CreateCom(string progId)
        => Activator.CreateInstance(Type.GetTypeFromProgID(progId) ?? throw new InvalidOperationException(progId + " saknas"))!;

    /// <summary>
    /// Releases all references held by the runtime callable wrapper. Errors are ignored, since this
    /// runs inside finally blocks.
    /// </summary>
    private static void Release(object? o)
    {
        if (o is not null && OperatingSystem.IsWindows())
        {
            try { Marshal.FinalReleaseComObject(o); } catch { /* ignore */ }
        }
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static void WordToPdf(string input, string output, bool pdfA = false)
    {
        dynamic word = CreateCom("Word.Application");
        try
        {
            word.Visible = false;
            word.DisplayAlerts = 0; // wdAlertsNone
#pragma warning disable CA1416 // Windows-only API, guarded by the caller
            // The input copy is opened read-only. The pdfA flag is passed as the final
            // ExportAsFixedFormat argument.
            dynamic doc = word.Documents.Open(input, false, true, false, "pdfstudio-no-password");
            try
            {
                doc.ExportAsFixedFormat(
                    output,
                    17, // wdExportFormatPDF
                    false,
                    0,
                    0,
                    1,
                    1,
                    0,
                    true,
                    true,
                    1,
                    true,
                    true,
                    pdfA);
            }
            finally
            {
                // Close with 0 discards changes before the wrapper is released. Word itself is
                // quit in the outer finally.
                doc.Close(0);
                Release(doc);
            }
        }
        finally
        {
            try { word.Quit(); } catch { /* ignore */ }
            Release(word);
        }
#pragma warning restore CA1416
    }

        [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static void ExcelToPdf(string input, string output)
    {
        // Alerts are turned off before the workbook opens. Close(false) below discards changes so
        // Excel never prompts.
        dynamic excel = CreateCom("Excel.Application");
        try
        {
            excel.Visible = false;
            excel.DisplayAlerts = false;
#pragma warning disable CA1416
            dynamic wb = excel.Workbooks.Open(input, 0, true);
            try
            {
                wb.ExportAsFixedFormat(0, output); // xlTypePDF
            }
            finally
            {
                wb.Close(false);
                Release(wb);
#pragma warning restore CA1416
            }
        }
        finally
        {
            try { excel.Quit(); } catch { /* ignore */ }
            Release(excel);
        }
    }

        [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static void PowerPointToPdf(string input, string output)
    {
        // PowerPoint gets no Visible setting here. Only the presentation is opened, saved as PDF
        // with code 32, and closed.
        dynamic ppt = CreateCom("PowerPoint.Application");
        try
        {
#pragma warning disable CA1416
            dynamic pres = ppt.Presentations.Open(input, -1, 0, 0);
            try
            {
                pres.SaveAs(output, 32); // ppSaveAsPDF
            }
            finally
            {
                pres.Close();
                Release(pres);
#pragma warning restore CA1416
            }
        }
        finally
        {
            try { ppt.Quit(); } catch { /* ignore */ }
            Release(ppt);
        }
    }

    /// <summary>
    /// LibreOffice <c>--convert-to</c> target: pdf:{export}:{FilterData}.
    /// Always exports bookmarks; adds SelectPdfVersion 2 when PDF/A is requested.
    /// </summary>
    public static string LibreOfficeTarget(DocKind kind, bool pdfA)
    {
            // Picks the export filter by kind. Image and Unknown fall through to the writer export
            // along with Word.
            var export = kind switch
        {
            DocKind.Excel => "calc_pdf_Export",
            DocKind.PowerPoint => "impress_pdf_Export",
            DocKind.Draw => "draw_pdf_Export",
            _ => "writer_pdf_Export",
        };
        var filter = "\"ExportBookmarks\":{\"type\":\"boolean\",\"value\":\"true\"}";
        if (pdfA) filter += ",\"SelectPdfVersion\":{\"type\":\"long\",\"value\":\"2\"}";
        // The tripled braces emit literal braces around the JSON. For example, Excel with pdfA
        // gives pdf:calc_pdf_Export:{"ExportBookmarks":{…},"SelectPdfVersion":{…}}.
        return $"pdf:{export}:{{{filter}}}";
    }

    private static Task<string> ConvertWithLibreOfficeAsync(
        string soffice, string input, string outDir, DocKind kind, bool pdfA, CancellationToken ct)
    {
        // LibreOffice names its output after the input's base name inside outdir, so the expected
        // path can be computed up front.
        return RunLibreOfficeAsync(soffice,
            ["--convert-to", LibreOfficeTarget(kind, pdfA), "--outdir", outDir, input],
            Path.Combine(outDir, Path.GetFileNameWithoutExtension(input) + ".pdf"), ct);
    }

    /// <summary>Runs soffice headless with the application's own profile. Returns the expected output path.</summary>
    private static async Task<string> RunLibreOfficeAsync(string soffice, string[] args, string expectedOutput, CancellationToken ct)
    {
        // A private profile directory under the application data directory keeps this instance
        // apart from the user's own LibreOffice settings. It is passed as a file URI ending in a
        // separator.
        var profile = Path.Combine(AppPaths.DataDir, "lo-profile");
        Directory.CreateDirectory(profile);
        var psi = new ProcessStartInfo(soffice) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true, RedirectStandardOutput = true };
        foreach (var a in new[]
        {
            "-env:UserInstallation=" + new Uri(profile + Path.DirectorySeparatorChar).AbsoluteUri,
            "--headless", "--norestore", "--nolockcheck", "--nodefault", "--nofirststartwizard",
        }.Concat(args))
            psi.ArgumentList.Add(a);
        using var p = Process.Start(psi) ?? throw new InvalidOperationException("LibreOffice kunde inte startas");
        // Both streams are drained concurrently so that soffice cannot stall on a full pipe. Only
        // stderr is kept, for the error message.
        var stderr = p.StandardError.ReadToEndAsync(ct);
        _ = p.StandardOutput.ReadToEndAsync(ct);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromMinutes(3));
        // Both caller cancellation and the three-minute limit land in the catch. There the whole
        // process tree is killed and an InvalidOperationException is thrown.
        try { await p.WaitForExitAsync(timeout.Token); }
        catch (OperationCanceledException)
        {
            try { p.Kill(entireProcessTree: true); } catch { /* ignore */ }
            throw new InvalidOperationException("LibreOffice: tidsgränsen överskreds");
        }
        // Success is judged by the expected file existing, not by the exit code. Trimmed stderr is
        // reported if present, otherwise a generic message.
        if (!File.Exists(expectedOutput))
        {
            var err = (await stderr).Trim();
            throw new InvalidOperationException("LibreOffice: " + (string.IsNullOrEmpty(err) ? "konverteringen misslyckades" : err));
        }
        return expectedOutput;
    }
}
