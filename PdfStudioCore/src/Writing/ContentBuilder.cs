using System.Globalization;
using System.Text;

namespace PdfStudio.Core.Writing;

/// <summary>
/// Content-stream-byggare. Talen formateras med invariant kultur och max 4 decimaler (inga tusenavgränsare,
/// minus i begynnelse) så att mätningar alltid matchar det som paras in igen.
/// </summary>
public sealed class ContentBuilder
{
    private readonly StringBuilder _sb = new();

    /// <summary>Formaterar ett tal för en PDF-contentström.</summary>
    public static string N(double v)
    {
        // NaN and infinity have no PDF number form, so they are written as 0 instead of breaking
        // the content stream.
        if (double.IsNaN(v) || double.IsInfinity(v)) v = 0;
        // Rounding to 4 places before formatting keeps the output stable; 1.23456 becomes 1.2346
        // and 2.5 stays 2.5 with no trailing zeros or exponent.
        string s = Math.Round(v, 4).ToString("0.####", CultureInfo.InvariantCulture);
        // Small negatives such as -0.00001 round to "-0", which is normalised so that zero always
        // reads back as "0".
        return s == "-0" ? "0" : s;
    }

    /// <summary>Skriver en operand-serie följt av operatorn.</summary>
    public ContentBuilder Op(string op, params double[] args)
    {
        // Every operand is followed by a space, so the operator is always separated from its last
        // operand.
        foreach (double a in args) _sb.Append(N(a)).Append(' ');
        _sb.Append(op).Append('\n');
        return this;
    }

    /// <summary>Skriver rå innehåll (t.ex. en hel stränglitteral) plus radbrytning.</summary>
    public ContentBuilder Raw(string s) { _sb.Append(s).Append('\n'); return this; }

    public ContentBuilder Save() => Raw("q");
    public ContentBuilder Restore() => Raw("Q");

    public ContentBuilder Fill(Rgb c) => Op("rg", c.R, c.G, c.B);
    public ContentBuilder Stroke(Rgb c) => Op("RG", c.R, c.G, c.B);
    public ContentBuilder LineWidth(double w) => Op("w", w);

    public ContentBuilder MoveTo(double x, double y) => Op("m", x, y);
    public ContentBuilder LineTo(double x, double y) => Op("l", x, y);
    public ContentBuilder CurveTo(double a, double b, double c, double d, double e, double f) => Op("c", a, b, c, d, e, f);
    public ContentBuilder Rect(double x, double y, double w, double h) => Op("re", x, y, w, h);
    public ContentBuilder Close() => Raw("h");
    public ContentBuilder FillPath() => Raw("f");
    public ContentBuilder StrokePath() => Raw("S");

    /// <summary>Anropar en ExtGState i sidans resurser (<c>gs</c>), t.ex. för transparens.</summary>
    public ContentBuilder Gs(string name) => Raw("/" + name + " gs");

    /// <summary>Skriver en textsträng som litteral via <see cref="Helvetica"/>.</summary>
    public ContentBuilder ShowText(string text) => Raw(Helvetica.Literal(text) + " Tj");

    /// <summary>
    /// Latin1 maps each char to one byte, so characters above U+00FF cannot be written faithfully
    /// through this path.
    /// </summary>
    public byte[] ToBytes() => Encoding.Latin1.GetBytes(_sb.ToString());
    public override string ToString() => _sb.ToString();
}
