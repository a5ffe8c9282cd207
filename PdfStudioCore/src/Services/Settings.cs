/*
 * Holds the user's preferences as settable properties with defaults and persists them as one JSON
 * file in the data directory. Load returns defaults whenever the file is missing, unreadable or
 * holds null, and Save rewrites the whole file. AddRecent keeps the recent list ordered newest
 * first, free of case-insensitive duplicates, capped at twelve entries, and saves immediately.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PdfStudio.Core.Services;

/// <summary>Användarens inställningar, sparade som JSON i <see cref="AppPaths.DataDir"/>.</summary>
public sealed class Settings
{
    /// <summary>
    /// The shared options are copied and extended. Named float literals let the NaN window-position
    /// defaults round-trip, since plain JSON has no NaN, and enums are stored by name.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonUtil.Options)
    {
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
        Converters = { new JsonStringEnumConverter() },
    };
    private static string FilePath => Path.Combine(AppPaths.DataDir, "settings.json");
    private const int MaxRecent = 12;

    /// <summary>
    /// Initializers supply the defaults: a key absent from the file keeps its value here, because
    /// the deserializer sets only the properties it finds.
    /// </summary>
    public string AuthorName { get; set; } = Environment.UserName;
    public string DefaultZoom { get; set; } = "fit-width";
    public string Theme { get; set; } = "system";
    public string Language { get; set; } = "";
    public string RedactionQuality { get; set; } = "high";
    public string InstallerPrinterChoice { get; set; } = "";
    public string SkippedVersion { get; set; } = "";
    public string UpdateUrl { get; set; } = "";
    public string RedactLabel { get; set; } = "";
    public string RedactFill { get; set; } = Rgb.Black.ToHex();
    public string HighlightColor { get; set; } = Rgb.Yellow.ToHex();
    public string PageLayout { get; set; } = "continuous";
    public bool RestoreSession { get; set; }
    public bool AutoUpdateCheck { get; set; } = true;
    public bool SanitizeOnRedact { get; set; } = true;
    public bool ConfirmRedaction { get; set; } = true;
    public bool CreatePdfA { get; set; }
    public bool PrinterAgent { get; set; }
    public bool ShowDefaultAppBanner { get; set; } = true;
    public bool BackgroundHintShown { get; set; }
    public bool RedactRemoveJavaScript { get; set; } = true;
    public bool RedactRemoveBookmarks { get; set; }
    public bool RedactPreview { get; set; } = true;
    public bool DarkPages { get; set; }
    public bool SidebarOpen { get; set; } = true;
    public bool WindowMaximized { get; set; }
    public ConverterPreference Converter { get; set; } = ConverterPreference.Auto;
    public List<string> RecentFiles { get; set; } = [];
    public DateTime LastUpdateCheck { get; set; }
    public int OrganizerThumbWidth { get; set; } = 160;
    public double WindowLeft { get; set; } = double.NaN;
    public double WindowTop { get; set; } = double.NaN;
    public double WindowWidth { get; set; } = 1280;
    public double WindowHeight { get; set; } = 820;

    /// <summary>Läser inställningarna; förval när filen saknas eller inte går att läsa.</summary>
    public static Settings Load()
    {
        // Any exception, such as a missing directory or malformed JSON, falls back to defaults, so
        // an unreadable file is overwritten by the next Save.
        try { return JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath), Json) ?? new(); }
        catch { return new(); }
    }

    /// <summary>
    /// The data directory is not created here, and write errors propagate to the caller.
    /// </summary>
    public void Save() => File.WriteAllText(FilePath, JsonSerializer.Serialize(this, Json));

    /// <summary>Lägger filen först bland de senaste, utan dubbletter.</summary>
    public void AddRecent(string path)
    {
        RecentFiles.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
        RecentFiles.Insert(0, path);
        // Example: twelve entries plus a new path make thirteen, and the oldest, at index 12, is
        // dropped. Re-adding a listed path only moves it to the front.
        if (RecentFiles.Count > MaxRecent) RecentFiles.RemoveRange(MaxRecent, RecentFiles.Count - MaxRecent);
        Save();
    }
}
