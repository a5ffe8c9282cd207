using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PdfStudio.Core.Writing;

namespace PdfStudio.App.Services;

/// <summary>Programmets <see cref="IImageCodec"/>: JPEG och PNG genom WPF:s bildkodare.</summary>
public sealed class WpfImageCodec : IImageCodec
{
    /// <summary>
    /// Shared instance; the class holds no state between calls.
    /// </summary>
    public static IImageCodec Instance { get; } = new WpfImageCodec();

    public (int, int, byte[])? DecodeJpeg(byte[] data)
    {
        // OnLoad reads the whole stream before returning. Any decode failure gives null, and
        // Compressor then leaves that image as it is.
        try { return Controls.Ui.Pixels(new JpegBitmapDecoder(new MemoryStream(data), BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0]); }
        catch { return null; }
    }

    public byte[] EncodeJpeg(int width, int height, byte[] bgra, bool gray, int quality) =>
        Encode(new JpegBitmapEncoder { QualityLevel = quality }, Source(width, height, bgra, 72, gray));

    public static byte[] EncodePng(int w, int h, byte[] bgra, int dpi) => Encode(new PngBitmapEncoder(), Source(w, h, bgra, dpi, false));

    public static byte[] EncodeJpegFile(int w, int h, byte[] bgra, int dpi) =>
        Encode(new JpegBitmapEncoder { QualityLevel = 90 }, Source(w, h, bgra, dpi, false));

    private static BitmapSource Source(int w, int h, byte[] bgra, double dpi, bool gray)
    {
        // A stride of w * 4 matches Bgra32, so bgra must hold at least w * h * 4 bytes.
        BitmapSource src = BitmapSource.Create(w, h, dpi, dpi, PixelFormats.Bgra32, null, bgra, w * 4);
        // JPEG has no alpha, so the pixels go over as plain colour (or gray).
        return new FormatConvertedBitmap(src, gray ? PixelFormats.Gray8 : PixelFormats.Bgr24, null, 0);
    }

    private static byte[] Encode(BitmapEncoder encoder, BitmapSource source)
    {
        // A fresh encoder is used on every call, because a WPF encoder can save only once.
        encoder.Frames.Add(BitmapFrame.Create(source));
        var ms = new MemoryStream();
        encoder.Save(ms);
        return ms.ToArray();
    }
}
