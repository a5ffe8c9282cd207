namespace PdfStudio.Core.Writing;

/// <summary>OCR word box in image coordinates (top-left origin), one per recognized word.</summary>
public sealed record OcrWord(string Text, double Left, double Top, double Width, double Height);
