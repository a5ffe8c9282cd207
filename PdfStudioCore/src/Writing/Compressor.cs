/*
 * Shrinks a PDF by re-encoding its embedded images as JPEG. Compress opens the document with
 * PdfSharp, walks each page's XObject resources, and passes each image dictionary once to
 * Recompress. Recompress decodes the image, downscales it to the page's long side at the chosen
 * dpi, and re-encodes it. The result is kept only if at least one image changed and the saved file
 * is smaller; otherwise the input comes back with a zero count.
 */
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;

namespace PdfStudio.Core.Writing;

/// <summary>Hur hårt bilderna packas: högsta upplösning (dpi på sidan) och JPEG-kvalitet.</summary>
public sealed class CompressOptions
{
    public int Dpi { get; init; }
    public int Quality { get; init; }

    /// <summary>
    /// Example: on an A4 page, whose long side is 842 pt, Small allows 842 / 72 × 100 ≈ 1169 pixels
    /// on an image's long side.
    /// </summary>
    public static readonly CompressOptions Small = new() { Dpi = 100, Quality = 60 };
    public static readonly CompressOptions Balanced = new() { Dpi = 150, Quality = 75 };
    public static readonly CompressOptions High = new() { Dpi = 220, Quality = 85 };
}

/// <summary>
/// When the input is returned unchanged, OriginalSize equals Size and ImagesRecompressed is 0.
/// </summary>
public sealed record CompressResult(byte[] Bytes, long OriginalSize, long Size, int ImagesRecompressed);

/// <summary>Gör en PDF mindre genom att skala ner och packa om de inbäddade bilderna som JPEG.</summary>
public static class Compressor
{
    public static CompressResult Compress(byte[] pdf, CompressOptions o, IImageCodec codec)
    {
        var doc = PdfReader.Open(new MemoryStream(pdf, false), PdfDocumentOpenMode.Modify);
        // Skips image dictionaries already visited on an earlier page, so the first page that
        // meets an image sets its size limit.
        var seen = new HashSet<PdfDictionary>();
        var count = 0;
        foreach (PdfPage page in doc.Pages)
        {
            // An image can show at most the whole page, so its long side needs no more pixels than
            // the page's long side at the chosen resolution.
            var maxSide = Math.Max(page.Width.Point, page.Height.Point) / 72 * o.Dpi;
            // Only XObjects listed directly in the page resources are visited. A page without
            // resources or XObjects is skipped.
            var xobjects = Pdf.Deref((Pdf.Deref(page.Elements["/Resources"]) as PdfDictionary)?.Elements["/XObject"]) as PdfDictionary;
            if (xobjects == null) continue;
            foreach (var item in xobjects.Elements.Values)
                if (Pdf.Deref(item) is PdfDictionary img && seen.Add(img) && Recompress(img, maxSide, o, codec)) count++;
        }
        if (count == 0) return new(pdf, pdf.Length, pdf.Length, 0);
        using var ms = new MemoryStream();
        doc.Save(ms);
        var bytes = ms.ToArray();
        // Saving can grow the file, so the original is kept unless the new bytes are strictly
        // smaller.
        return bytes.Length < pdf.Length ? new(bytes, pdf.Length, bytes.Length, count) : new(pdf, pdf.Length, pdf.Length, 0);
    }

    private static bool Recompress(PdfDictionary img, double maxSide, CompressOptions o, IImageCodec codec)
    {
        // Only image XObjects with a stream and no mask of any kind are candidates.
        if (Pdf.NameOf(img.Elements["/Subtype"]) != "Image" || img.Stream == null
            || img.Elements.ContainsKey("/SMask") || img.Elements.ContainsKey("/Mask")
            || Pdf.Deref(img.Elements["/ImageMask"]) is PdfBoolean { Value: true }) return false;
        var filter = Pdf.NameOf(img.Elements["/Filter"]);
        int w, h;
        byte[] bgra;
        // JPEGs are decoded by the codec, and unfiltered or Flate images by PdfEngine.ReadImage.
        // Any other filter, or a failed decode, leaves the image untouched.
        if (filter == "DCTDecode")
        {
            if (codec.DecodeJpeg(img.Stream.Value) is not var (jw, jh, jpx)) return false;
            (w, h, bgra) = (jw, jh, jpx);
        }
        else if (filter is null or "FlateDecode" && PdfEngine.ReadImage(img) is { } raw) (w, h, bgra) = (raw.Width, raw.Height, raw.Bgra);
        else return false;

        // Example: a 3000×2000 image with maxSide ≈ 1169 gets scale ≈ 0.39 and becomes about
        // 1169×779.
        var scale = Math.Min(1, maxSide / Math.Max(w, h));
        // A JPEG already within the limit is left alone: packing it again only loses quality.
        if (scale >= 1 && filter == "DCTDecode") return false;
        // Max(1, …) keeps a tiny scale from producing a zero-sized image. A Flate image within the
        // limit keeps its size and is only re-encoded.
        int nw = Math.Max(1, (int)(w * scale)), nh = Math.Max(1, (int)(h * scale));
        if (scale < 1) bgra = Downsample(bgra, w, h, nw, nh);
        // Grayscale output is chosen when the source declares DeviceGray or PdfEngine.IsGray
        // judges the pixels gray.
        var gray = Pdf.NameOf(img.Elements["/ColorSpace"]) == "DeviceGray" || PdfEngine.IsGray(bgra);
        var jpeg = codec.EncodeJpeg(nw, nh, bgra, gray, o.Quality);
        // The new JPEG must be strictly smaller than the current encoded stream, or the image
        // stays as it was.
        if (jpeg.Length >= img.Stream.Value.Length) return false;

        img.Stream.Value = jpeg;
        img.Elements["/Filter"] = Pdf.Name("DCTDecode");
        // The old decode parameters and Decode array described the previous encoding, so they are
        // removed. Width, height, color space and 8-bit depth are then rewritten to match the
        // JPEG.
        img.Elements.Remove("/DecodeParms");
        img.Elements.Remove("/Decode");
        img.Elements["/Width"] = new PdfInteger(nw);
        img.Elements["/Height"] = new PdfInteger(nh);
        img.Elements["/ColorSpace"] = Pdf.Name(gray ? "DeviceGray" : "DeviceRGB");
        img.Elements["/BitsPerComponent"] = new PdfInteger(8);
        return true;
    }

    /// <summary>Medelvärdet av de källpixlar som täcks av varje målpixel.</summary>
    private static byte[] Downsample(byte[] src, int w, int h, int nw, int nh)
    {
        var dst = new byte[nw * nh * 4];
        Span<int> sum = stackalloc int[4];
        for (var y = 0; y < nh; y++)
        {
            // Each target row covers source rows y·h/nh up to (y+1)·h/nh, and always at least one.
            // For example, h = 10 and nh = 4 give the spans 0–2, 2–5, 5–7 and 7–10.
            int sy1 = y * h / nh, sy2 = Math.Max(sy1 + 1, (y + 1) * h / nh);
            for (var x = 0; x < nw; x++)
            {
                int sx1 = x * w / nw, sx2 = Math.Max(sx1 + 1, (x + 1) * w / nw);
                sum.Clear();
                for (var sy = sy1; sy < sy2; sy++)
                    for (var sx = sx1; sx < sx2; sx++)
                        for (var c = 0; c < 4; c++) sum[c] += src[(sy * w + sx) * 4 + c];
                var n = (sx2 - sx1) * (sy2 - sy1);
                // Every channel, alpha included, gets the truncated integer mean of the covered
                // pixels.
                for (var c = 0; c < 4; c++) dst[(y * nw + x) * 4 + c] = (byte)(sum[c] / n);
            }
        }
        return dst;
    }
}
