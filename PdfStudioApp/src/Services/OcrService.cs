using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using PdfStudio.Core;
using OcrWord = PdfStudio.Core.Writing.OcrWord;

namespace PdfStudio.App.Services;

/// <summary>Textigenkänning med Windows egen OCR (Windows.Media.Ocr), på användarens språk.</summary>
public static class OcrService
{
    /// <summary>En motor för användarens språk, eller null när Windows saknar OCR för dem.</summary>
    public static OcrEngine? CreateEngine() => OcrEngine.TryCreateFromUserProfileLanguages();

    public static string LanguageName(OcrEngine engine) => engine.RecognizerLanguage.DisplayName;

    /// <summary>Renderar sidan (utan visningsrotation) och ger orden med rutor i sidans punkter, origo uppe till vänster.</summary>
    public static async Task<IReadOnlyList<OcrWord>> RecognizePageAsync(OcrEngine engine, DocumentSession s, PageEntry page)
    {
        var pdf = s.PdfFor(page);
        var g = pdf.GetGeometry(page.Index);
        // About 300 dpi, within the largest image the engine takes.
        var scale = Math.Min(300 / 72.0, OcrEngine.MaxImageDimension / Math.Max(g.Width, g.Height));
        int w = Math.Max(1, (int)(g.Width * scale)), h = Math.Max(1, (int)(g.Height * scale));
        var bgra = pdf.Render(page.Index, w, h, 0, print: true);
        using var bitmap = SoftwareBitmap.CreateCopyFromBuffer(bgra.AsBuffer(), BitmapPixelFormat.Bgra8, w, h, BitmapAlphaMode.Premultiplied);
        var result = await engine.RecognizeAsync(bitmap);
        return result.Lines.SelectMany(l => l.Words)
            .Select(word => new OcrWord(word.Text, word.BoundingRect.X / scale, word.BoundingRect.Y / scale,
                                        word.BoundingRect.Width / scale, word.BoundingRect.Height / scale))
            .ToList();
    }
}
