using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PdfStudio.Core;

/// <summary>
/// Vattenmärke och rubriker/sidfot för dokumentets sidor.
///
/// Textfält accepterar platshållarna {sida} {antal} {datum} {filnamn} {titel}
/// och de engelska {page} {pages} {date} {filename} {title}.
/// Färger är 0–1 per kanal.
/// </summary>
public sealed class Decorations
{
    // ── Vattenmärke ─────────────────────────────────────────
    public string WatermarkText { get; set; } = "";
    /// <summary>
    /// Channels run 0 to 1, so this is a strong red rather than a byte value.
    /// </summary>
    public Rgb WatermarkColor { get; set; } = new(0.85, 0.15, 0.15);
    /// <summary>
    /// Low opacity keeps the watermark behind the page content legible; 1 would draw it fully
    /// solid.
    /// </summary>
    public double WatermarkOpacity { get; set; } = 0.18;         // 0..1
    public double WatermarkSize { get; set; } = 72;              // typsnittsstorlek, punkter

    // ── Rubrik/sidfot ───────────────────────────────────────
    public bool SkipFirstPage { get; set; }                      // Word: olika för första sidan
    public string HeaderLeft { get; set; } = "";
    public string HeaderCenter { get; set; } = "";
    public string HeaderRight { get; set; } = "";
    public string FooterLeft { get; set; } = "";
    public string FooterCenter { get; set; } = "";
    public string FooterRight { get; set; } = "";
    public double FontSize { get; set; } = 9;
    public double Margin { get; set; } = 24;                     // avstånd från kant, punkter
    /// <summary>Sidnummervärde som numreringen börjar på. 1 = första sidan.</summary>
    public int StartNumber { get; set; } = 1;

    /// <summary>
    /// Whitespace-only text counts as no watermark, so a text of spaces draws nothing.
    /// </summary>
    public bool HasWatermark => !string.IsNullOrWhiteSpace(WatermarkText);
    /// <summary>
    /// Any one of the six slots with visible text turns on header/footer drawing.
    /// </summary>
    public bool HasHeaderFooter =>
        new[] { HeaderLeft, HeaderCenter, HeaderRight, FooterLeft, FooterCenter, FooterRight }
            .Any(s => !string.IsNullOrWhiteSpace(s));
    /// <summary>
    /// True only when neither a watermark nor any header or footer slot has visible text.
    /// </summary>
    public bool IsEmpty => !HasWatermark && !HasHeaderFooter;

    /// <summary>Djup kopia via JSON — alla fält är enkla, inga cirkulära referenser.</summary>
    public Decorations Clone() =>
        JsonSerializer.Deserialize<Decorations>(JsonSerializer.Serialize(this))!;

    // ── Förslag ─────────────────────────────────────────────

    public static (string Title, string Value)[] FooterPresets =>
        Lang.English ? EnglishFooters : SwedishFooters;

    /// <summary>
    /// Title is the sample shown to the user, Value the template passed to Expand; "Page 1 of 10"
    /// becomes "Page {page} of {pages}".
    /// </summary>
    private static readonly (string, string)[] EnglishFooters =
    {
        ("Page 1 of 10", "Page {page} of {pages}"),
        ("1", "{page}"), ("- 1 -", "- {page} -"),
        ("Date", "{date}"), ("File name", "{filename}")};
    /// <summary>
    /// Same titles and layout as the English list, with the Swedish placeholders.
    /// </summary>
    private static readonly (string, string)[] SwedishFooters =
    {
        ("Sida 1 av 10", "Sida {sida} av {antal}"),
        ("1", "{sida}"), ("- 1 -", "- {sida} -"),
        ("Datum", "{datum}"), ("Filnamn", "{filnamn}")};

    /// <summary>
    /// A new array is built on every read, so callers may change it without touching the next call.
    /// </summary>
    public static string[] WatermarkPresets => Lang.English
        ? new[] { "DRAFT", "COPY", "CONFIDENTIAL", "NOT FOR DISTRIBUTION", "PRELIMINARY", "VOID" }
        : new[] { "UTKAST", "KOPIA", "KONFIDENTIELLT", "EJ FÖR SPRIDNING", "PRELIMINÄR", "MAKULERAD" };

    /// <summary>Färgerna som vattenstämpeln erbjuder: röd (förval), grå, blå och grön.</summary>
    public static readonly Rgb[] WatermarkColors =
        [new(0.85, 0.15, 0.15), new(0.45, 0.47, 0.52), new(0.12, 0.35, 0.85), new(0.08, 0.55, 0.25)];

    // ── Platshållare ────────────────────────────────────────

    /// <summary>Ersätter {sida}/{page}, {antal}/{pages}, {datum}/{date}, {filnamn}/{filename}
    /// och {titel}/{title}. Okända platshållare lämnas orörda.</summary>
    public static string Expand(string template, int page, int count,
                                string fileName, DateTime date) => template
        .Replace("{sida}", page.ToString()).Replace("{page}", page.ToString())
        .Replace("{antal}", count.ToString()).Replace("{pages}", count.ToString())
        .Replace("{datum}", date.ToString("yyyy-MM-dd")).Replace("{date}", date.ToString("yyyy-MM-dd"))
        .Replace("{filnamn}", Path.GetFileNameWithoutExtension(fileName))
        .Replace("{filename}", Path.GetFileNameWithoutExtension(fileName))
        .Replace("{titel}", Path.GetFileNameWithoutExtension(fileName))
        .Replace("{title}", Path.GetFileNameWithoutExtension(fileName));
}
