/*
 * Checks for and downloads new versions. ManifestUrl picks the manifest address, and CheckAsync
 * parses the fetched manifest and returns it only when its version is newer. DownloadAsync streams
 * the installer into memory while reporting progress, then checks its SHA-256 when the manifest
 * gives one. One shared HttpClient with a five-minute timeout serves every request.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace PdfStudio.Core.Services;

/// <summary>Manifestet som beskriver den senaste versionen.</summary>
public sealed class UpdateManifest
{
    public string Version { get; set; } = "";
    public string? Notes { get; set; }
    /// <summary>Var installationsfilen hämtas.</summary>
    public string Url { get; set; } = "";
    /// <summary>SHA-256 (hex) för installationsfilen; kontrolleras när det finns.</summary>
    public string? Sha256 { get; set; }
}

/// <summary>Söker efter och hämtar nya versioner. Manifestets adress kommer från inställningen
/// <see cref="Settings.UpdateUrl"/> eller variabeln PDFSTUDIO_UPDATE_URL; tom = av.</summary>
public static class Updates
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(5) };
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// A non-empty environment variable overrides the setting. The result is trimmed, and an empty
    /// string means updates are off.
    /// </summary>
    public static string ManifestUrl(Settings settings) =>
        (Environment.GetEnvironmentVariable("PDFSTUDIO_UPDATE_URL") is { Length: > 0 } url ? url : settings.UpdateUrl).Trim();

    /// <summary>Manifestet när dess version är nyare än <paramref name="current"/>, annars null.</summary>
    public static async Task<UpdateManifest?> CheckAsync(string url, Version current, Func<string, Task<string>> fetch)
    {
        var manifest = JsonSerializer.Deserialize<UpdateManifest>(await fetch(url), Json);
        // Version stores missing build or revision parts as -1, which sorts below 0, so 1.2 would
        // rank lower than 1.2.0.0. Padding with zeros makes them equal, so only real increases
        // count.
        static Version Full(Version v) => new(v.Major, v.Minor, Math.Max(0, v.Build), Math.Max(0, v.Revision));
        // A null manifest or an unparsable version string gives null; malformed JSON still throws
        // from Deserialize.
        return manifest != null && System.Version.TryParse(manifest.Version, out var v) && Full(v) > Full(current) ? manifest : null;
    }

    public static Task<string> FetchTextAsync(string url) => Http.GetStringAsync(url);

    public static async Task<byte[]> DownloadAsync(UpdateManifest manifest, IProgress<double> progress, CancellationToken ct)
    {
        using var response = await Http.GetAsync(manifest.Url, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        // Without a Content-Length header, total stays 0 and no progress is reported.
        var total = response.Content.Headers.ContentLength ?? 0;
        await using var stream = await response.Content.ReadAsStreamAsync(ct);
        var ms = new MemoryStream();
        var buffer = new byte[81920];
        int n;
        while ((n = await stream.ReadAsync(buffer, ct)) > 0)
        {
            ms.Write(buffer, 0, n);
            if (total > 0) progress.Report((double)ms.Length / total);
        }
        var bytes = ms.ToArray();
        // Case is ignored because ToHexString returns upper-case hex while the manifest may not. A
        // mismatch throws instead of returning the bytes.
        if (!string.IsNullOrEmpty(manifest.Sha256) && !Convert.ToHexString(SHA256.HashData(bytes)).Equals(manifest.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Den hämtade filen är skadad. Försök igen senare.");
        return bytes;
    }
}
