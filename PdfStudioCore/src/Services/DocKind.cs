/*
 * Seven document kinds ending in Unknown; Word is the zero value, so an unset DocKind reads as
 * Word.
 */
namespace PdfStudio.Core.Services;

public enum DocKind {
    Word,
    Excel,
    PowerPoint,
    Draw,
    Image,
    Pdf,
    Unknown,
}
