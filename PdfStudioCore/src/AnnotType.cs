/*
 * Lists twelve annotation kinds; Highlight is the zero value, so default(AnnotType) is Highlight.
 */
namespace PdfStudio.Core;

public enum AnnotType {
    Highlight,
    Underline,
    StrikeOut,
    Note,
    FreeText,
    Ink,
    Rect,
    Redact,
    Stamp,
    Signature,
    Line,
    Ellipse,
}
