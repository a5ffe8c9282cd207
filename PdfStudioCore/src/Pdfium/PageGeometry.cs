namespace PdfStudio.Core.Pdfium;

/// <summary>Affin avbildning: x' = A·x + C·y + E, y' = B·x + D·y + F.</summary>
public readonly record struct Affine(double A, double B, double C, double D, double E, double F)
{
    public (double X, double Y) Apply(double x, double y) => (A * x + C * y + E, B * x + D * y + F);

    /// <summary>Skalar utdata med <paramref name="k"/>.</summary>
    public Affine Scale(double k) => new(A * k, B * k, C * k, D * k, E * k, F * k);

    public Affine Invert()
    {
        var det = A * D - B * C;
        return new(D / det, -B / det, -C / det, A / det, (C * F - D * E) / det, (B * E - A * F) / det);
    }
}

/// <summary>En sidas visade storlek i punkter och avbildningen från sidkoordinater till visade punkter
/// (origo uppe till vänster).</summary>
public sealed class PageGeometry
{
    public double Width { get; init; }
    public double Height { get; init; }
    public int PageRotation { get; init; }
    public int ExtraQuarterTurns { get; init; }
    public Affine ToDisplay { get; init; }
    public Affine FromDisplay => ToDisplay.Invert();
}

/// <summary>Ett bokmärke; <see cref="PageIndex"/> är −1 när det saknar mål.</summary>
public sealed record Bookmark(string Title, int PageIndex, List<Bookmark> Children);

/// <summary>Dokumentet kräver lösenord; <see cref="WrongPassword"/> när ett angivet lösenord var fel.</summary>
public sealed class PdfPasswordException(bool wrongPassword)
    : Exception(wrongPassword ? "Fel lösenord" : "Dokumentet är lösenordsskyddat")
{
    public bool WrongPassword { get; } = wrongPassword;
}

/// <summary>Dokumentet eller sidan kunde inte öppnas.</summary>
public sealed class PdfOpenException(string message) : Exception(message);
