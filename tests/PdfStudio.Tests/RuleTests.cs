/*
 * Checks pure rules that need no document: page-range parsing, text and pattern search, line
 * wrapping, and the text colour for redaction fills.
 */
using PdfStudio.Core;

namespace PdfStudio.Tests;

public class RuleTests
{
    [Fact]
    public void PageRangeIsOneBasedInZeroBasedOutAndDropsOutOfRange()
    {
        Assert.Equal([1, 2, 3, 6], Redaction.ParsePageRange("2-4, 7", 10));
        // "4-3" gives pages 3 and 4 (indices 2, 3); 1 gives 0; 0, 12, "x" and the repeated 1 are
        // dropped, keeping first-seen order.
        Assert.Equal([2, 3, 0], Redaction.ParsePageRange("4-3,1,0,12,x,1", 5));
    }

    [Fact]
    public void FindTextHonoursCaseWholeWordsAndLineBreaks()
    {
        const string text = "Avtal, avtalet och\r\navtal slut";
        Assert.Equal(3, Patterns.FindText(text, "avtal").Count);
        Assert.Equal(2, Patterns.FindText(text, "avtal", matchCase: true).Count);
        // Whole words match at 0 ("Avtal") and 20, right after the CRLF; "avtalet" is skipped.
        Assert.Equal([0, 20], Patterns.FindText(text, "avtal", wholeWord: true).Select(m => m.Start));
        // A space in the query matches the CRLF, and the match text keeps the original line break.
        Assert.Equal("och\r\navtal", Patterns.FindText(text, "och avtal").Single().Text);
        Assert.Empty(Patterns.FindText(text, "  "));
    }

    [Fact]
    public void PersonalNumbersNeedAValidCheckDigit()
    {
        const string text = "Giltigt 811218-9876 ogiltigt 811218-9875, mejl anna@exempel.se.";
        var hits = Patterns.FindPatterns(text, ["personnummer", "email"]);
        Assert.Equal(["811218-9876", "anna@exempel.se"], hits.Select(h => h.Text));
        Assert.Equal(text.IndexOf("anna"), hits[1].Start);
        // Personal numbers with a century are found both with and without the dash.
        Assert.Equal(["19811218-9876", "198112189876"], Patterns.FindPatterns("19811218-9876 och 198112189876", ["personnummer"]).Select(h => h.Text));
    }

    [Fact]
    public void WrapKeepsLongFirstWordsAndEmojiInsideTheBox()
    {
        var lines = PdfStudio.Core.Writing.Helvetica.Wrap("Överlångaordet och mer 😀", 12, 60);
        Assert.True(lines.Count > 2);
        Assert.All(lines, l => Assert.True(PdfStudio.Core.Writing.Helvetica.Width(l, 12) <= 60, l));
    }

    [Fact]
    public void RedactionTextIsReadableOnItsFill()
    {
        Assert.Equal(new Rgb(1, 1, 1), Redaction.TextColorFor(Rgb.Black));
        Assert.Equal(Rgb.Black, Redaction.TextColorFor(Rgb.Yellow));
    }
}
