/*
 * Carries the result of loading a PDF: its bytes, whether and why editing is blocked, signature,
 * form and encryption flags, and annotations paired with their pages.
 */
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace PdfStudio.Core.Writing;

public sealed class LoadResult
{
    public required byte[] Bytes { get; init; }
    public bool ReadOnly { get; init; }
    /// <summary>Why editing is unavailable (Encrypt dictionary or unparseable).</summary>
    public string ReadOnlyReason { get; init; }
    public bool HasSignatures { get; init; }
    public bool HasForms { get; init; }
    public bool WasEncrypted { get; init; }
    public List<(int Page, Annot Annot)> Annots { get; init; } = [];
}
