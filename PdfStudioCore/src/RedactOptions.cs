using PdfStudio.Core.Writing;

namespace PdfStudio.Core;

/// <summary>
/// Inställningar för svärtning.
/// </summary>
public sealed class RedactOptions
{
    /// <summary>Upplösning i punkter per tum.</summary>
    public int Dpi { get; init; } = 300;
    /// <summary>Saneringsinställningar.</summary>
    public SanitizeOptions Sanitize { get; init; } = new();
}
