using System.Text.Json;

namespace PdfStudio.Core.Services;

/// <summary>Sparade signaturer i <see cref="AppPaths.DataDir"/>, senast använd först, samt bildrensning
/// för signaturer som ritas, skrivs eller fotograferas.</summary>
public static class SignatureStore
{
    public sealed class Entry
    {
        public string Id { get; set; } = Ids.New("sig");
        public DateTime Used { get; set; } = DateTime.Now;
        public int Width { get; set; }
        public int Height { get; set; }
        public byte[] Bgra { get; set; } = [];
        [System.Text.Json.Serialization.JsonIgnore]
        public SignatureImage Image => new(Width, Height, Bgra);
    }

    private static string FilePath => Path.Combine(AppPaths.DataDir, "signatures.json");

    public static List<Entry> Load()
    {
        try { return [.. (JsonSerializer.Deserialize<List<Entry>>(File.ReadAllText(FilePath)) ?? []).OrderByDescending(e => e.Used)]; }
        catch { return []; }
    }

    private static void Save(List<Entry> entries) => File.WriteAllText(FilePath, JsonSerializer.Serialize(entries));

    public static void Add(SignatureImage img)
    {
        var all = Load();
        all.Insert(0, new Entry { Width = img.Width, Height = img.Height, Bgra = img.Bgra });
        Save(all);
    }

    /// <summary>Markerar signaturen som senast använd.</summary>
    public static void Touch(string id)
    {
        var all = Load();
        foreach (var e in all.Where(e => e.Id == id)) e.Used = DateTime.Now;
        Save(all);
    }

    public static void Delete(string id)
    {
        var all = Load();
        all.RemoveAll(e => e.Id == id);
        Save(all);
    }

    /// <summary>Beskär den genomskinliga kanten; null när bilden saknar synliga pixlar.</summary>
    public static SignatureImage? Trim(SignatureImage img)
    {
        int x1 = img.Width, y1 = img.Height, x2 = -1, y2 = -1;
        for (var y = 0; y < img.Height; y++)
            for (var x = 0; x < img.Width; x++)
                if (img.Bgra[(y * img.Width + x) * 4 + 3] != 0)
                {
                    x1 = Math.Min(x1, x); x2 = Math.Max(x2, x);
                    y1 = Math.Min(y1, y); y2 = Math.Max(y2, y);
                }
        if (x2 < 0) return null;
        int w = x2 - x1 + 1, h = y2 - y1 + 1;
        var pix = new byte[w * h * 4];
        for (var y = 0; y < h; y++)
            Array.Copy(img.Bgra, ((y + y1) * img.Width + x1) * 4, pix, y * w * 4, w * 4);
        return new SignatureImage(w, h, pix);
    }

    /// <summary>Gör ett foto eller en skanning av en signatur till bläck på genomskinlig botten: pixlar ljusare
    /// än <paramref name="threshold"/> blir bakgrund, mörkare blir bläck i färgen <paramref name="ink"/> med
    /// täckning efter hur mörka de är. Null när inget bläck hittas.</summary>
    public static SignatureImage? CleanUp(int w, int h, byte[] bgra, Rgb ink, int threshold)
    {
        var pix = new byte[w * h * 4];
        byte b = (byte)Math.Round(ink.B * 255), g = (byte)Math.Round(ink.G * 255), r = (byte)Math.Round(ink.R * 255);
        for (var i = 0; i < w * h * 4; i += 4)
        {
            var lum = 0.114 * bgra[i] + 0.587 * bgra[i + 1] + 0.299 * bgra[i + 2];
            if (lum >= threshold || bgra[i + 3] == 0) continue;
            pix[i] = b; pix[i + 1] = g; pix[i + 2] = r;
            pix[i + 3] = (byte)Math.Min(255, (threshold - lum) * 255 * 2 / threshold * bgra[i + 3] / 255);
        }
        return Trim(new SignatureImage(w, h, pix));
    }
}
