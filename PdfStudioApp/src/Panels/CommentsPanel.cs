/*
 * Lists the session's annotations as clickable cards inside a scroll view, with a page header
 * before each run of annotations from the same page. SetSession and Refresh only queue a rebuild
 * at background priority. Build then clears the list, sorts annotations by page position and by
 * descending top edge, and adds one card per annotation. For markup types other than Redact,
 * CoveredText collects the page characters whose centres fall inside the annotation's quads and
 * shows them as a quote. Clicking a card passes the annotation's id to the viewer's RevealAnnot.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PdfStudio.App.Controls;
using PdfStudio.Core;
using PdfStudio.Core.Pdfium;

namespace PdfStudio.App.Panels;

/// <summary>All annotations in document order, grouped per page. Clicking a card
/// scrolls it into view.</summary>
public sealed class CommentsPanel : ScrollViewer
{
    private readonly StackPanel _list = new() { Margin = new System.Windows.Thickness(6, 4, 6, 16) };
    private readonly PdfViewer _viewer;
    private DocumentSession? _s;
    /// <summary>
    /// True from the moment a rebuild is queued until it starts, so several Refresh calls before
    /// the dispatcher gets to it produce one Build.
    /// </summary>
    private bool _pending;

    public CommentsPanel(PdfViewer viewer)
    {
        _viewer = viewer;
        Content = _list;
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
    }

    public void SetSession(DocumentSession? s) { _s = s; Refresh(); }

    /// <summary>Requests a rebuild; repeated calls are coalesced into a single
    /// rebuild at background priority in the dispatcher.</summary>
    public void Refresh()
    {
        if (_pending) return;
        _pending = true;
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new System.Action(() =>
        {
            // Cleared before Build runs, so a Refresh made during or after this rebuild queues a
            // new one instead of being ignored.
            _pending = false;
            Build();
        }));
    }

    /// <summary>
    /// Maps an annotation type to an icon name; any type not listed falls back to "note".
    /// </summary>
    private static string IconFor(AnnotType t) => t switch
    {
        AnnotType.Highlight => "highlight",
        AnnotType.Underline => "underline",
        AnnotType.StrikeOut => "strikeout",
        AnnotType.FreeText => "text",
        AnnotType.Ink => "pen",
        AnnotType.Rect => "rect",
        AnnotType.Redact => "redact",
        AnnotType.Stamp => "star",
        AnnotType.Signature => "signature",
        AnnotType.Line => "arrow",
        AnnotType.Ellipse => "ellipse",
        _ => "note",
    };

    private void Build()
    {
        _list.Children.Clear();
        DocumentSession? s = _s;
        if (s is null) return;
        // Maps each page id to its index in s.Pages. ToDictionary throws if two pages share an id.
        Dictionary<string, int> order = s.Pages.Select((p, i) => (p.Id, i)).ToDictionary(x => x.Id, x => x.i);
        // Annotations whose page id is not in the map are dropped. The rest are ordered by page
        // index, then by Y2 from largest to smallest within a page.
        List<Annot> all = s.Annots.Where(a => order.ContainsKey(a.PageId)).OrderBy(a => order[a.PageId]).ThenByDescending(a => a.Bounds.Y2).ToList();
        if (all.Count == 0)
        {
            _list.Children.Add(new TextBlock
            {
                Text = "Inga kommentarer eller markeringar ännu.",
                Foreground = Ui.Res("Faint"), TextWrapping = TextWrapping.Wrap,
                TextAlignment = System.Windows.TextAlignment.Center, Margin = new System.Windows.Thickness(12, 30, 12, 0),
            });
            return;
        }
        // Starts at -1, which matches no page index, so the first annotation always gets a header.
        int curPage = -1;
        foreach (Annot a in all)
        {
            int pi = order[a.PageId];
            if (pi != curPage)
            {
                _list.Children.Add(PanelUi.PageHeader(pi));
                curPage = pi;
            }
            StackPanel body = new();
            DockPanel head = new();
            TextBlock date = Ui.Text(a.Modified.ToString("yyyy-MM-dd"), 11, null, Ui.Res("Faint"));
            System.Windows.Controls.DockPanel.SetDock(date, System.Windows.Controls.Dock.Right);
            head.Children.Add(date);
            // Shows the author when set, otherwise the viewer's label for the annotation type.
            head.Children.Add(new TextBlock { Text = a.Author ?? PdfViewer.AnnotLabel(a.Type), FontWeight = System.Windows.FontWeights.SemiBold, FontSize = 12.5, TextTrimming = System.Windows.TextTrimming.CharacterEllipsis });
            body.Children.Add(head);
            if (!string.IsNullOrEmpty(a.Contents))
                body.Children.Add(new TextBlock { Text = a.Contents, TextWrapping = TextWrapping.Wrap, FontSize = 12.5, Margin = new System.Windows.Thickness(0, 3, 0, 0) });
            if (a.IsMarkup && a.Type != AnnotType.Redact)
            {
                string covered = CoveredText(s, a);
                // Covered text longer than 140 characters is cut to its first 140 plus an
                // ellipsis; for example, a 200-character span shows 140 characters and "…".
                if (covered.Length > 0)
                    body.Children.Add(new TextBlock
                    {
                        Text = "”" + (covered.Length > 140 ? covered[..140] + "…" : covered) + "”",
                        TextWrapping = TextWrapping.Wrap, FontStyle = System.Windows.FontStyles.Italic,
                        Foreground = Ui.Res("Muted"), FontSize = 12, Margin = new System.Windows.Thickness(0, 3, 0, 0),
                    });
            }
            DockPanel row = new();
            // Redact icons use the Danger brush. Other icons use the annotation colour unless
            // R+G+B exceeds 2.4, in which case a fixed darker colour is used instead. For example,
            // (1, 1, 0) sums to 2.0 and is kept, while (1, 1, 0.5) sums to 2.5 and is replaced.
            ContentControl icon = new()
            {
                Content = Icons.Get(IconFor(a.Type), 16, a.Type == AnnotType.Redact ? Ui.Res("Danger")
                    : Ui.Brush(a.Color.R + a.Color.G + a.Color.B > 2.4 ? new Rgb(0.55, 0.45, 0.05) : a.Color)),
                Margin = new System.Windows.Thickness(0, 1, 8, 0), VerticalAlignment = VerticalAlignment.Top,
            };
            DockPanel.SetDock(icon, System.Windows.Controls.Dock.Left);
            row.Children.Add(icon);
            row.Children.Add(body);
            // Selection is read once at build time, so a change of selection only shows after
            // another Refresh.
            bool selected = s.SelectedAnnotId == a.Id;
            Border card = new()
            {
                Child = row, Padding = new System.Windows.Thickness(8), CornerRadius = new System.Windows.CornerRadius(6),
                Background = selected ? Ui.Res("AccentSoft") : Brushes.Transparent,
                BorderBrush = selected ? Ui.Res("Accent") : Brushes.Transparent,
                BorderThickness = new System.Windows.Thickness(1), Cursor = Cursors.Hand,
            };
            string id = a.Id;
            // Hover styling applies only to unselected cards, so it never overwrites the selected
            // card's accent background.
            card.MouseEnter += (_, _) => { if (!selected) card.Background = Ui.Res("Hover"); };
            card.MouseLeave += (_, _) => { if (!selected) card.Background = Brushes.Transparent; };
            card.MouseLeftButtonUp += (_, _) => _viewer.RevealAnnot(id);
            _list.Children.Add(card);
        }
    }

    /// <summary>
    /// Returns the text a markup annotation covers, or an empty string when its page cannot be
    /// found or no character falls inside its quads.
    /// </summary>
    private static string CoveredText(DocumentSession s, Annot a)
    {
        PageEntry? page = s.PageById(a.PageId);
        if (page is null) return "";
        PageText txt = s.Text(page);
        List<PdfRect> quads = a.Quads.Select(q => q.Bounds).ToList();
        System.Text.StringBuilder sb = new();
        foreach (PdfChar c in txt.Chars)
        {
            // Generated characters are never tested against the quads. They only add one
            // separating space, and only after some text has been collected, which stops repeated
            // spaces from piling up.
            if (c.Generated)
            {
                if (sb.Length > 0 && sb[^1] != ' ') sb.Append(' ');
                continue;
            }
            // A character counts when its box centre lies in any quad bounds; for example, a box
            // spanning X 10..20 and Y 100..112 is tested at (15, 106).
            double cx = (c.Box.X1 + c.Box.X2) / 2, cy = (c.Box.Y1 + c.Box.Y2) / 2;
            if (quads.Any(r => r.Contains(cx, cy))) sb.Append(c.Value);
        }
        // Turns each run of whitespace into one space and trims the ends, so a result made only of
        // spaces becomes empty.
        return System.Text.RegularExpressions.Regex.Replace(sb.ToString(), @"\s+", " ").Trim();
    }
}
