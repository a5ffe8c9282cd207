/*
 * Tests services that touch disk, the environment or an image codec: settings, stored signatures
 * and their clean-up, compression, text export, the redaction-log CSV, the print spool watcher and
 * update checks. The constructor points the data folder and spool file at a new temporary folder
 * before each test, and Dispose deletes it, so tests share no files.
 */
using PdfStudio.Core;
using PdfStudio.Core.Pdfium;
using PdfStudio.Core.Services;
using PdfStudio.Core.Writing;

namespace PdfStudio.Tests;

/// <summary>The data folder and spool file point at a fresh temporary folder for these tests.</summary>
[Collection("environment")]
public class ServiceTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("pdfstudio-data-").FullName;

    public ServiceTests()
    {
        // These variables must be set before any service reads its paths.
        Environment.SetEnvironmentVariable("PDFSTUDIO_DATA", _dir);
        Environment.SetEnvironmentVariable("PDFSTUDIO_SPOOL", Path.Combine(_dir, "spool", "utskrift.pdf"));
    }

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void SettingsSurviveSaveAndLoad()
    {
        // A fresh data folder has no settings file, so the window position is NaN, meaning unset.
        Assert.True(double.IsNaN(Settings.Load().WindowLeft));
        var s = new Settings { AuthorName = "Anna", Converter = ConverterPreference.LibreOffice, WindowTop = 12.5 };
        // There is no explicit save: AddRecent writes the whole settings, author and converter
        // included, which Load then reads back.
        for (var i = 0; i < 15; i++) s.AddRecent($"/doc/{i}.pdf");
        s.AddRecent("/doc/3.pdf");
        var back = Settings.Load();
        Assert.Equal(("Anna", ConverterPreference.LibreOffice, 12.5), (back.AuthorName, back.Converter, back.WindowTop));
        Assert.True(double.IsNaN(back.WindowLeft));
        // Re-adding an entry moves it to the front, newest first; the list stays capped below 16
        // with no duplicates.
        Assert.Equal(["/doc/3.pdf", "/doc/14.pdf", "/doc/13.pdf"], back.RecentFiles.Take(3));
        Assert.Equal(back.RecentFiles.Count, back.RecentFiles.Distinct().Count());
        Assert.True(back.RecentFiles.Count < 16);
        File.WriteAllText(Path.Combine(_dir, "settings.json"), "{ trasig");
        // Unparsable JSON falls back to defaults, such as the fit-width zoom.
        Assert.Equal("fit-width", Settings.Load().DefaultZoom);
    }

    [Fact]
    public void SignaturesAreStoredMostRecentFirstAndDeleted()
    {
        SignatureStore.Add(new SignatureImage(1, 1, [1, 2, 3, 255]));
        SignatureStore.Add(new SignatureImage(2, 1, [0, 0, 0, 255, 9, 9, 9, 255]));
        var all = SignatureStore.Load();
        // Newest first: the width-2 image was added last, so it leads.
        Assert.Equal([2, 1], all.Select(e => e.Image.Width));
        SignatureStore.Touch(all[1].Id);
        // Touch moves an entry to the front, and Delete removes it by Id.
        Assert.Equal(1, SignatureStore.Load()[0].Image.Width);
        SignatureStore.Delete(all[1].Id);
        Assert.Equal(2, Assert.Single(SignatureStore.Load()).Image.Width);
    }

    [Fact]
    public void CleanUpTurnsAPhotoIntoTrimmedInk()
    {
        // A light grey 10×10 photo with a dark 3×2 stroke at (4,5).
        var px = Enumerable.Repeat(new byte[] { 230, 230, 230, 255 }, 100).SelectMany(p => p).ToArray();
        // The dark stroke fills columns 4–6 of rows 5–6 by setting B, G and R to 20.
        foreach (var (x, y) in new[] { (4, 5), (5, 5), (6, 5), (4, 6), (5, 6), (6, 6) })
            px[(y * 10 + x) * 4] = px[(y * 10 + x) * 4 + 1] = px[(y * 10 + x) * 4 + 2] = 20;
        // Ink colour blue and threshold 200: the result is trimmed to the 3×2 stroke, with the
        // first pixel BGRA 255, 0, 0 and alpha above 200.
        var ink = SignatureStore.CleanUp(10, 10, px, new Rgb(0, 0, 1), 200)!;
        Assert.Equal((3, 2), (ink.Width, ink.Height));
        Assert.Equal(new byte[] { 255, 0, 0 }, ink.Bgra[..3]);
        Assert.True(ink.Bgra[3] > 200);
        // An image with no pixel darker than the threshold yields null.
        Assert.Null(SignatureStore.CleanUp(2, 1, [250, 250, 250, 255, 240, 240, 240, 255], Rgb.Black, 200));
    }

    /// <summary>
    /// The stb libraries work in RGBA, so bytes 0 and 2 of each pixel are swapped on the way in and
    /// out to match the BGRA interface.
    /// </summary>
    private sealed class StbCodec : IImageCodec
    {
        public (int, int, byte[])? DecodeJpeg(byte[] data)
        {
            var img = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
            var bgra = img.Data.ToArray();
            for (var i = 0; i < bgra.Length; i += 4) (bgra[i], bgra[i + 2]) = (bgra[i + 2], bgra[i]);
            return (img.Width, img.Height, bgra);
        }

        public byte[] EncodeJpeg(int width, int height, byte[] bgra, bool gray, int quality)
        {
            // The copy keeps the caller's BGRA buffer from being swapped in place.
            var rgba = (byte[])bgra.Clone();
            for (var i = 0; i < rgba.Length; i += 4) (rgba[i], rgba[i + 2]) = (rgba[i + 2], rgba[i]);
            var ms = new MemoryStream();
            new StbImageWriteSharp.ImageWriter().WriteJpg(rgba, width, height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, ms, quality);
            return ms.ToArray();
        }
    }

    [Fact]
    public void CompressionDownsamplesImagesAndNeverGrows()
    {
        // A noisy 1600×1600 picture on an A4 page is far above 150 dpi.
        var rnd = new Random(1);
        var px = new byte[1600 * 1600 * 4];
        // 6400 bytes per row, so blue is the row number, wrapping every 256 rows; green is random
        // noise, red a constant 90.
        for (var i = 0; i < px.Length; i += 4) { px[i] = (byte)(i / 6400); px[i + 1] = (byte)rnd.Next(256); px[i + 2] = 90; px[i + 3] = 255; }
        var pdf = PdfEngine.ImagesToPdf([(1600, 1600, px, 300.0, 300.0)]);
        var r = Compressor.Compress(pdf, CompressOptions.Balanced, new StbCodec());
        // One image is recompressed, and OriginalSize reports the input length.
        Assert.Equal((1, pdf.Length), (r.ImagesRecompressed, r.OriginalSize));
        Assert.True(r.Size < pdf.Length / 2 && r.Size == r.Bytes.Length);
        using var doc = PdfiumDocument.Open(r.Bytes);
        // The centre of a 100×141 render is row 70, column 50; its red byte, 90 in the source,
        // must stay within 70–110 after JPEG.
        var centre = doc.Render(0, 100, 141).AsSpan((70 * 100 + 50) * 4, 3).ToArray();
        Assert.InRange(centre[2], 70, 110);

        var again = Compressor.Compress(r.Bytes, CompressOptions.Balanced, new StbCodec());
        // Compressing the output again returns the very same array and recompresses nothing, so
        // the file never grows.
        Assert.Same(r.Bytes, again.Bytes);
        Assert.Equal(0, again.ImagesRecompressed);
    }

    [Fact]
    public void TextExportJoinsPagesWithCrLf()
    {
        using var doc = PdfiumDocument.Open(TestPdf.Make("Rad ett\nRad två", "Sida två"));
        var text = PdfiumTextExtractor.ExtractAll(doc);
        // Lines within a page are joined by CRLF, pages by a blank line, with no trailing break.
        Assert.Matches(@"^Rad ett\r\nRad två\r\n\r\nSida två$", text);
    }

    [Fact]
    public void RedactionLogCsvQuotesAndHoldsContentOnlyOnRequest()
    {
        var log = new List<RedactionLogEntry> { new(2, RedactionKind.Text, "OSL; 21 kap", "Anna", new DateTime(2026, 1, 2, 3, 4, 5), "Hemlig \"text\"") };
        var plain = System.Text.Encoding.UTF8.GetString(RedactionLogExport.ToCsv("avtal.pdf", log, false));
        // UTF-8 BOM, semicolon separators, the field holding a semicolon quoted, time as
        // yyyy-MM-dd HH:mm:ss, and no text column when not requested.
        Assert.Equal("\uFEFFDokument;Sida;Typ;Grund / text;Av;Tid\r\navtal.pdf;2;Text;\"OSL; 21 kap\";Anna;2026-01-02 03:04:05\r\n", plain);
        var full = System.Text.Encoding.UTF8.GetString(RedactionLogExport.ToCsv("avtal.pdf", log, true));
        // With content requested, the text column is added and its inner quotes are doubled.
        Assert.EndsWith(";\"Hemlig \"\"text\"\"\"\r\n", full);
    }

    [Fact]
    public async Task SpoolWatcherHandsOverACompletedPrintJob()
    {
        using var watcher = new PrintSpoolWatcher();
        var received = new TaskCompletionSource<string>();
        watcher.JobReceived += f => received.TrySetResult(f);
        watcher.Start();
        var pdf = TestPdf.Make("Utskrift");
        await File.WriteAllBytesAsync(AppPaths.SpoolFile, pdf);
        // The timeout makes the test fail rather than hang if no job arrives.
        var job = await received.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(pdf, await File.ReadAllBytesAsync(job));
        // The job path holds the same bytes, and the spool file itself is gone.
        Assert.False(File.Exists(AppPaths.SpoolFile));
    }

    [Fact]
    public async Task UpdateCheckReturnsOnlyNewerVersions()
    {
        Environment.SetEnvironmentVariable("PDFSTUDIO_UPDATE_URL", null);
        // With the variable cleared and no setting, there is no manifest URL.
        Assert.Equal("", Updates.ManifestUrl(new Settings()));
        var url = Updates.ManifestUrl(new Settings { UpdateUrl = " http://127.0.0.1/manifest.json " });
        // Serve fakes the download: manifest JSON for the exact URL, empty text for any other.
        Func<string, Task<string>> Serve(string version) =>
            u => Task.FromResult(u == url ? $$"""{"version":"{{version}}","notes":"Nytt","url":"x"}""" : "");
        var current = new Version(1, 2, 0, 0);
        // Only a strictly newer version returns an update; equal, older or unparsable versions
        // return null.
        Assert.Equal("Nytt", (await Updates.CheckAsync(url, current, Serve("1.2.1")))?.Notes);
        Assert.Null(await Updates.CheckAsync(url, current, Serve("1.2.0")));
        Assert.Null(await Updates.CheckAsync(url, current, Serve("1.1.9")));
        Assert.Null(await Updates.CheckAsync(url, current, Serve("inte en version")));
    }
}
