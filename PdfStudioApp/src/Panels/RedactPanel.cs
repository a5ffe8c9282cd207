using System.Windows;
using System.Windows.Controls;
using PdfStudio.App.Controls;
using PdfStudio.Core;

namespace PdfStudio.App.Panels;

/// <summary>Sök och maskera: hitta en text eller personuppgifter enligt <see cref="Patterns"/>, välj träffarna
/// och markera dem för maskering; "Maskera nu" verkställer genom <c>apply</c>.</summary>
public sealed class RedactPanel : DockPanel
{
    private readonly PdfViewer _viewer;
    private readonly Func<string?> _author;
    private readonly TextBox _input = new();
    private readonly List<(string Id, CheckBox Box)> _patterns;
    private readonly TextBlock _summary = new() { Foreground = Ui.Res("Muted"), FontSize = 12.5, Margin = new Thickness(14, 8, 14, 4), TextWrapping = TextWrapping.Wrap };
    private readonly StackPanel _results = new() { Margin = new Thickness(6, 0, 6, 10) };
    private readonly Button _mark;
    private DocumentSession? _s;
    private List<(SearchHit Hit, CheckBox Box)> _hits = [];

    public RedactPanel(PdfViewer viewer, Func<string?> author, Action apply, Action close)
    {
        _viewer = viewer;
        _author = author;
        Background = Ui.Res("Surface");
        var head = PanelUi.Header("searchRedact", "Sök & maskera", close, "Danger");
        DockPanel.SetDock(head, Dock.Top);
        Children.Add(head);

        var form = new StackPanel { Margin = new Thickness(14, 0, 14, 10) };
        form.Children.Add(Ui.Text("Text", 12.5, null, Ui.Res("Muted")));
        form.Children.Add(_input);
        form.Children.Add(new TextBlock { Text = "Personuppgifter och mönster", Style = Ui.Style("SectionLabel") });
        // Personnummer and email are checked by default.
        _patterns = Patterns.All.Select(p => (p.Id, new CheckBox { Content = p.Label, IsChecked = p.Id is "personnummer" or "email", Margin = new Thickness(0, 2, 0, 2) })).ToList();
        foreach (var (_, box) in _patterns) form.Children.Add(box);
        var buttons = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
        buttons.Children.Add(Ui.Button("Sök", Run, "primary", "search").With(b => b.Margin = new Thickness(0, 0, 6, 6)));
        _mark = Ui.Button("Markera valda", Mark, "Btn").With(b => { b.Margin = new Thickness(0, 0, 6, 6); b.IsEnabled = false; });
        buttons.Children.Add(_mark);
        buttons.Children.Add(Ui.Button("Maskera nu", apply, "danger").With(b => b.Margin = new Thickness(0, 0, 6, 6)));
        form.Children.Add(buttons);
        DockPanel.SetDock(form, Dock.Top);
        Children.Add(form);
        var rule = PanelUi.Rule();
        DockPanel.SetDock(rule, Dock.Top);
        Children.Add(rule);
        DockPanel.SetDock(_summary, Dock.Top);
        Children.Add(_summary);
        Children.Add(new ScrollViewer { Content = _results, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        _input.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) Run(); };
    }

    public void SetSession(DocumentSession? s)
    {
        _s = s;
        // Hits belong to the previous document, so they are dropped when the document switches.
        _hits = [];
        _results.Children.Clear();
        _summary.Text = "";
        _mark.IsEnabled = false;
    }

    /// <summary>Tar bort träffarna från sidorna när panelen stängs; listan står kvar.</summary>
    public void Clear() => _viewer.SetSearchHits([], -1);

    private void Run()
    {
        if (_s is null) return;
        var query = _input.Text;
        var ids = _patterns.Where(p => p.Box.IsChecked == true).Select(p => p.Id).ToList();
        // A hit from the free text and the same hit from a pattern count once.
        var hits = _s.Search(t => Patterns.FindText(t, query).Concat(Patterns.FindPatterns(t, ids))
            .GroupBy(m => m.Start).Select(g => g.OrderByDescending(m => m.End).First()).OrderBy(m => m.Start).ToList());
        _results.Children.Clear();
        _hits = [];
        var lastPage = -1;
        foreach (var h in hits)
        {
            // A page heading is added whenever a hit's page differs from the previous hit's page.
            if (h.PageIndex != lastPage) { _results.Children.Add(PanelUi.PageHeader(h.PageIndex)); lastPage = h.PageIndex; }
            var box = new CheckBox { IsChecked = true, Content = PanelUi.HitText(h), Margin = new Thickness(8, 3, 8, 3) };
            _hits.Add((h, box));
            _results.Children.Add(box);
        }
        _summary.Text = hits.Count == 0 ? "Inga träffar" : $"{hits.Count} träffar";
        _mark.IsEnabled = hits.Count > 0;
        // All hits are shown on the pages, none as current.
        _viewer.SetSearchHits(hits, -1);
    }

    /// <summary>Gör de valda träffarna till maskeringsmarkeringar med visarens fyllning och etikett.</summary>
    private void Mark()
    {
        if (_s is null) return;
        var count = _s.MarkHits(_hits.Where(h => h.Box.IsChecked == true).Select(h => h.Hit), _viewer.Options.RedactFill, _viewer.Options.RedactLabel, _author());
        // When nothing was marked the list stays, so the choice can be changed and tried again.
        if (count == 0) return;
        _summary.Text = $"{count} träffar markerades för maskering.";
        _viewer.SetSearchHits([], -1);
        _results.Children.Clear();
        _hits = [];
        _mark.IsEnabled = false;
    }
}
