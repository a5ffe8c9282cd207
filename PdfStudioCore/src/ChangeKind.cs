/*
 * Four kinds of change; Annots is the zero value and so the default.
 */
namespace PdfStudio.Core;

public enum ChangeKind {
    Annots,
    Pages,
    Meta,
    Selection,
}
