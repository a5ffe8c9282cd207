/*
 * Defines the error thrown when no converter exists, and a record of available converters.
 */
namespace PdfStudio.Core.Services;

/// <summary>Kastas när ingen konverterare finns.</summary>
public sealed class NoConverterException : Exception
{
    public NoConverterException() : base("NO_CONVERTER") { }
}

public sealed record ConverterInfo(bool Word, bool Excel, bool PowerPoint, string? LibreOffice);
