/*
 * Supplies preset stamp labels with their RGB colours, choosing the English or Swedish set from
 * Lang.English each time Presets is read.
 */
namespace PdfStudio.Core;

/// <summary>
/// Förvalda stämplar: text och färg, på engelska eller svenska.
/// </summary>
public static class Stamps
{
    /// <summary>
    /// Returns the shared static array itself, so writing into it changes the presets for every
    /// later caller.
    /// </summary>
    public static (string Title, Rgb Color)[] Presets =>
        Lang.English ? English : Swedish;

    /// <summary>
    /// Channels run 0 to 1, and stamps with related meaning share a colour, such as green for
    /// approved and paid.
    /// </summary>
    private static readonly (string, Rgb)[] English =
    {
        ("APPROVED", new(0.08, 0.55, 0.25)),      ("REVIEWED", new(0.12, 0.35, 0.85)),
        ("RECEIVED", new(0.12, 0.35, 0.85)),      ("DRAFT", new(0.45, 0.47, 0.52)),
        ("COPY", new(0.45, 0.47, 0.52)),          ("CONFIDENTIAL", new(0.82, 0.12, 0.12)),
        ("REJECTED", new(0.82, 0.12, 0.12)),      ("PAID", new(0.08, 0.55, 0.25)),
    };
    /// <summary>
    /// Kept in the same order and colours as English, so index i names the same stamp in both
    /// languages.
    /// </summary>
    private static readonly (string, Rgb)[] Swedish =
    {
        ("GODKÄND", new(0.08, 0.55, 0.25)),       ("GRANSKAD", new(0.12, 0.35, 0.85)),
        ("MOTTAGEN", new(0.12, 0.35, 0.85)),      ("UTKAST", new(0.45, 0.47, 0.52)),
        ("KOPIA", new(0.45, 0.47, 0.52)),         ("KONFIDENTIELLT", new(0.82, 0.12, 0.12)),
        ("AVSLAGEN", new(0.82, 0.12, 0.12)),      ("BETALD", new(0.08, 0.55, 0.25)),
    };
}
