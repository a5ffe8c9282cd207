namespace PdfStudio.Core;

/// <summary>En textträff: teckenindex i sidtexten (End exklusivt) och den träffade texten.</summary>
public sealed record TextMatch(int Start, int End, string Text);

/// <summary>En rad i maskeringsloggen: vad en tillämpad maskering täckte.</summary>
public sealed record RedactionLogEntry(int Page, RedactionKind Kind, string? Label, string? Author, DateTime Time, string Text);

/// <summary>Färger, förvalda etiketter och sidintervall för maskering.</summary>
public static class Redaction
{
    /// <summary>Läsbar textfärg på fyllningen: svart på ljust, vitt på mörkt.</summary>
    public static Rgb TextColorFor(Rgb fill) =>
        0.299 * fill.R + 0.587 * fill.G + 0.114 * fill.B > 0.5 ? Rgb.Black : new Rgb(1, 1, 1);

    public static readonly (string Name, Rgb Color)[] Fills =
        [("Svart", Rgb.Black), ("Grå", new Rgb(0.5, 0.5, 0.5)), ("Vit", new Rgb(1, 1, 1))];

    /// <summary>Förvalda etiketter; "" betyder ingen text.</summary>
    public static string[] LabelPresets => Lang.English ? ["", "Confidential"] : ["", "Sekretess"];

    /// <summary>"2-4, 7" (1-baserat) blir sidindex 1, 2, 3, 6; sidor utanför dokumentet hoppas över.</summary>
    public static List<int> ParsePageRange(string input, int pageCount)
    {
        var pages = new List<int>();
        foreach (var part in input.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var ends = part.Split('-', StringSplitOptions.TrimEntries);
            if (ends.Length > 2 || !int.TryParse(ends[0], out var a)) continue;
            var b = a;
            if (ends.Length == 2 && !int.TryParse(ends[1], out b)) continue;
            for (var p = Math.Min(a, b); p <= Math.Max(a, b); p++)
                if (p >= 1 && p <= pageCount && !pages.Contains(p - 1)) pages.Add(p - 1);
        }
        return pages;
    }
}
