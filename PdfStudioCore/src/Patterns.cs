using System.Text.RegularExpressions;

namespace PdfStudio.Core;

/// <summary>Textsökning och mönster för personuppgifter.</summary>
public static class Patterns
{
    /// <summary>Alla förekomster av <paramref name="query"/>; blanksteg matchar även radbrytningar.</summary>
    public static List<TextMatch> FindText(string text, string query, bool matchCase = false, bool wholeWord = false)
    {
        // A blank or whitespace-only query gives no matches instead of matching everywhere.
        if (string.IsNullOrWhiteSpace(query)) return [];
        // Regex.Escape writes a space as "\ " and line breaks as \n or \r. Each run of these
        // becomes \s+, so "Anna Andersson" split over two lines still matches.
        var pattern = Regex.Replace(Regex.Escape(query.Trim()), @"(\\ |\\s|\\t|\\n|\\r)+", @"\s+");
        // Whole word means no letter or digit directly before or after the match, so "avtal" is
        // not found inside "avtalet".
        if (wholeWord) pattern = $@"(?<![\p{{L}}\p{{N}}]){pattern}(?![\p{{L}}\p{{N}}])";
        var options = matchCase ? RegexOptions.None : RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;
        return Regex.Matches(text, pattern, options).Select(m => new TextMatch(m.Index, m.Index + m.Length, m.Value)).ToList();
    }

    /// <summary>Mönstren som sök-och-maskera erbjuder.</summary>
    public static readonly PatternDef[] All =
    [
        new("personnummer", "Personnummer / samordningsnummer",
            new(@"(?<!\d)(?:19|20)?\d{2}(?:0[1-9]|1[0-2])(?:0[1-9]|[12]\d|3[01]|6[1-9]|[78]\d|9[01])[-+ ]?\d{4}(?!\d)"), Luhn),
        new("orgnr", "Organisationsnummer", new(@"(?<!\d)(?:16)?\d{2}[2-9]\d{3}-\d{4}(?!\d)"), Luhn),
        new("email", "E-post", new(@"[\w.%+-]+@[\w-]+(?:\.[\w-]+)*\.\p{L}{2,}")),
        new("telefon", "Telefonnummer", new(@"(?<![\d+])(?:\+46|0)[ -]?\d{1,3}[ -]?\d{2,3}[ -]?\d{2}[ -]?\d{2,3}(?!\d)")),
        new("postnummer", "Postnummer", new(@"(?<!\d)\d{3} \d{2}(?!\d)")),
        new("bankgiro", "Bankgiro", new(@"(?<!\d)\d{3,4}-\d{4}(?!\d)"), Luhn),
    ];

    /// <summary>Träffar för de valda mönstren, i textordning; överlappande träffar räknas en gång.</summary>
    public static List<TextMatch> FindPatterns(string text, IEnumerable<string> patternIds)
    {
        var ids = patternIds.ToHashSet();
        var found = All.Where(p => ids.Contains(p.Id))
            .SelectMany(p => p.Regex.Matches(text).Where(m => p.Validate?.Invoke(m.Value) ?? true))
            .OrderBy(m => m.Index).ThenByDescending(m => m.Length);
        var result = new List<TextMatch>();
        // Matches are sorted by start, longest first. The loop keeps the longest match at each
        // position and drops any match that begins before the last kept one ends.
        foreach (var m in found)
            if (result.Count == 0 || m.Index >= result[^1].End) result.Add(new TextMatch(m.Index, m.Index + m.Length, m.Value));
        return result;
    }

    /// <summary>Luhn-kontroll över de tio sista siffrorna (personnummer, organisationsnummer, bankgiro).</summary>
    private static bool Luhn(string value)
    {
        // Only the last ten digits count, so a twelve-digit personnummer checks the same as its
        // ten-digit form. Every second digit from the right is doubled, and 9 is taken off results
        // above 9: 7 gives 14, then 5.
        var digits = value.Where(char.IsAsciiDigit).Select(c => c - '0').TakeLast(10).ToArray();
        var sum = 0;
        for (var i = 0; i < digits.Length; i++)
        {
            var d = digits[digits.Length - 1 - i] * (i % 2 == 1 ? 2 : 1);
            sum += d > 9 ? d - 9 : d;
        }
        return sum % 10 == 0;
    }
}
