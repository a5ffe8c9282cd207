/*
 * Three states; the member Default is also the zero value, default(DefaultAppState).
 */
namespace PdfStudio.Core.Services;

public enum DefaultAppState {
    Default,
    NotDefault,
    Unknown,
}
