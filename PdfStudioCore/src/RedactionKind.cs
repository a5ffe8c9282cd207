/*
 * Three redaction kinds; an unset RedactionKind is Text, the zero value.
 */
namespace PdfStudio.Core;

public enum RedactionKind {
    Text,
    Area,
    Page,
}
