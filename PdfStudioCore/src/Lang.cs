namespace PdfStudio.Core;

/// <summary>Språket för kärnans egna texter (förval, stämplar); sätts av appen.</summary>
public static class Lang
{
    public static bool English { get; set; }
}
