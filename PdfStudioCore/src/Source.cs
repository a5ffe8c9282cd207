using PdfStudio.Core.Pdfium;

namespace PdfStudio.Core;

/// <summary>
/// En inläst källfil: filens bytes i minnet tillsammans med ett öppnat PdfiumDocument.
/// </summary>
public sealed class Source
{
    /// <summary>
    /// Bytes and Pdf are held together, so the file contents and the opened document stay in step.
    /// </summary>
    public Source(string key, byte[] bytes, PdfiumDocument pdf, string name)
    {
        Key = key;
        Bytes = bytes;
        Pdf = pdf;
        Name = name;
    }

    /// <summary>
    /// Used to identify this source; Name is only for display.
    /// </summary>
    public string Key { get; }                // stabilt id
    public byte[] Bytes { get; }
    public PdfiumDocument Pdf { get; }
    public string Name { get; }               // filnamn, för visning
}
