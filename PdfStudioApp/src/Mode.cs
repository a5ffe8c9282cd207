namespace PdfStudio.App;

/// <summary>Fönstrets lägen: läsa, kommentera, maskera och ordna sidor.</summary>
public enum Mode { View, Comment, Redact, Pages }
