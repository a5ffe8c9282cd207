namespace PdfStudio.Core.Writing;

/// <summary>Ett formulärfält som <see cref="Forms.Read"/> läser ur dokumentet.</summary>
public sealed class FormField
{
    public string Name { get; init; } = "";
    public FieldKind Kind { get; init; }
    public string Value { get; init; } = "";
    public List<string> Options { get; init; } = [];
    public bool ReadOnly { get; init; }
    public bool Multiline { get; init; }
    public bool Combo { get; init; }
    public int MaxLength { get; init; }
    /// <summary>0 = automatisk storlek.</summary>
    public double FontSize { get; init; }
    public List<FieldWidget> Widgets { get; init; } = [];
}

/// <summary>En fältruta på en sida; <see cref="OnValue"/> är kryssrutans eller radioknappens på-läge.</summary>
public sealed record FieldWidget(int PageIndex, PdfRect Rect, string? OnValue);
