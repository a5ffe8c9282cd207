/*
 * Five field kinds with Other last; Text is the zero value.
 */
namespace PdfStudio.Core.Writing;

public enum FieldKind {
    Text,
    CheckBox,
    Radio,
    Choice,
    Other,
}
