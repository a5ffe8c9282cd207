/*
 * Three converter choices; Auto is the zero value and thus the default.
 */
namespace PdfStudio.Core.Services;

public enum ConverterPreference {
    Auto,
    Office,
    LibreOffice,
}
