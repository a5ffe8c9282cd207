/*
 * Searches the session's text and drives the viewer's hit highlighting. Each keystroke restarts a
 * 300 ms timer; when it fires, Run searches, hands all hits to the viewer, rebuilds the result
 * rows under page headers, and activates a hit. The case and whole-word options rerun the search
 * at once. Enter, Shift+Enter and the arrow buttons go through Step, which moves the active index
 * with wrap-around. Activate tells the viewer which hit is active, then highlights and scrolls to
 * the matching row. _hits and _active are shared by these methods, and each row's Tag holds its
 * index into _hits.
 */
using System.Windows.Controls;
using System.Windows.Input;
using PdfStudio.App.Controls;
using PdfStudio.Core;

namespace PdfStudio.App.Panels;

/// <summary>Text search with live highlighting. Enter/Shift+Enter jump between
/// hits. Search runs on typing with a short debounce so long documents stay
/// responsive.</summary>
public sealed class SearchPanel : DockPanel
{
    private readonly PdfViewer _viewer;
    private readonly TextBox _input = new();
    private readonly CheckBox _case = new() { Content = "Matcha versaler" };
    private readonly CheckBox _word = new() { Content = "Hela ord", Margin = new System.Windows.Thickness(14, 3, 0, 3) };
    private readonly TextBlock _summary = new() { Foreground = Ui.Res("Muted"), FontSize = 12.5, Margin = new System.Windows.Thickness(14, 8, 14, 4) };
    private readonly StackPanel _results = new() { Margin = new System.Windows.Thickness(6, 0, 6, 10) };
    private readonly System.Windows.Threading.DispatcherTimer _debounce = new() { Interval = System.TimeSpan.FromMilliseconds(300) };
    private DocumentSession? _s;
    private List<SearchHit> _hits = new();
    /// <summary>
    /// -1 means no hit is active.
    /// </summary>
    private int _active = -1;

    public SearchPanel(PdfViewer viewer, System.Action onClose)
    {
        _viewer = viewer;
        Background = Ui.Res("Surface");

        // ── Header ──
        DockPanel head = PanelUi.Header("search", "Sök", onClose, "Accent");
        DockPanel.SetDock(head, System.Windows.Controls.Dock.Top);
        Children.Add(head);

        DockPanel inputRow = new();
        Button next = Ui.Tool("down", null, "Nästa (Enter)", () => Step(1), small: true);
        Button prev = Ui.Tool("up", null, "Föregående (Skift+Enter)", () => Step(-1), small: true);
        DockPanel.SetDock(next, System.Windows.Controls.Dock.Right);
        DockPanel.SetDock(prev, System.Windows.Controls.Dock.Right);
        inputRow.Children.Add(next);
        inputRow.Children.Add(prev);
        inputRow.Children.Add(_input);
        StackPanel options = new() { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new System.Windows.Thickness(0, 6, 0, 0) };
        options.Children.Add(_case);
        options.Children.Add(_word);
        StackPanel searchBox = new() { Margin = new System.Windows.Thickness(14, 0, 14, 10) };
        searchBox.Children.Add(inputRow);
        searchBox.Children.Add(options);
        DockPanel.SetDock(searchBox, System.Windows.Controls.Dock.Top);
        Children.Add(searchBox);
        Border rule = PanelUi.Rule();
        DockPanel.SetDock(rule, System.Windows.Controls.Dock.Top);
        Children.Add(rule);
        DockPanel.SetDock(_summary, System.Windows.Controls.Dock.Top);
        Children.Add(_summary);
        Children.Add(new ScrollViewer { Content = _results, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

        // Stopped on each tick, so the search runs once per pause in typing rather than every 300
        // ms.
        _debounce.Tick += (_, _) => { _debounce.Stop(); Run(); };
        // Restarting on every change makes Run wait until 300 ms after the last keystroke.
        _input.TextChanged += (_, _) => { _debounce.Stop(); _debounce.Start(); };
        _case.Click += (_, _) => Run();
        _word.Click += (_, _) => Run();
        _input.PreviewKeyDown += (_, e) =>
        {
            // Marked handled so the text box does not also process Enter or Escape.
            if (e.Key == Key.Enter) { Step((Keyboard.Modifiers & ModifierKeys.Shift) != 0 ? -1 : 1); e.Handled = true; }
            else if (e.Key == Key.Escape) { onClose(); e.Handled = true; }
        };
    }

    public void SetSession(DocumentSession? s)
    {
        _s = s;
        _hits = new();
        _results.Children.Clear();
        _summary.Text = "";
        // Reruns the existing query against the new session only when the field holds text.
        if (s is not null && _input.Text.Length > 0) Run();
    }

    /// <summary>Focuses the field, optionally prefilled with the viewer selection.</summary>
    public void FocusInput(string? initial = null)
    {
        if (!string.IsNullOrEmpty(initial)) _input.Text = initial;
        _input.Focus();
        _input.SelectAll();
    }

    /// <summary>
    /// Drops the hits and clears the viewer's highlights. Because _hits is then empty, the next
    /// Step reruns the search.
    /// </summary>
    public void Clear() { _hits = new(); _viewer.SetSearchHits(new(), -1); }

    private void Run()
    {
        _results.Children.Clear();
        _active = -1;
        string q = _input.Text;
        if (_s is null || string.IsNullOrWhiteSpace(q))
        {
            _summary.Text = "";
            _viewer.SetSearchHits(new(), -1);
            return;
        }
        bool cs = _case.IsChecked == true, ww = _word.IsChecked == true;
        // Patterns.FindText runs with the options captured here; hit order comes from the
        // session's Search.
        _hits = _s.Search(t => Patterns.FindText(t, q, cs, ww));
        _summary.Text = _hits.Count == 0 ? "Inga träffar" : $"{_hits.Count} träffar";
        _viewer.SetSearchHits(_hits, -1);

        int lastPage = -1;
        for (int i = 0; i < _hits.Count; i++)
        {
            SearchHit h = _hits[i];
            // A header is added whenever the page index differs from the previous hit's page.
            if (h.PageIndex != lastPage) { _results.Children.Add(PanelUi.PageHeader(h.PageIndex)); lastPage = h.PageIndex; }
            // Copied because the for loop's i is shared by all iterations, so without the copy
            // every click handler would see the final value.
            int idx = i;
            Button row = new()
            {
                Style = Ui.Style("ToolButton"), HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left,
                Content = PanelUi.HitText(h), Tag = idx, Height = 30,
            };
            row.Click += (_, _) => Activate(idx);
            _results.Children.Add(row);
        }
        if (_hits.Count > 0)
        {
            // First hit at or after the current page, otherwise the first hit.
            int cur = _viewer.CurrentPage;
            // For example, with hits on pages 1, 4 and 9 and current page 5, index 2 is chosen
            // (page 9). With current page 10 no hit matches, FindIndex returns -1, and index 0 is
            // used.
            int p = _hits.FindIndex(x => x.PageIndex >= cur);
            Activate(p >= 0 ? p : 0);
        }
    }

    private void Activate(int i)
    {
        if (_hits.Count == 0) return;
        // Wraps any index into range, including negative ones. With 5 hits, i = -1 gives ((-1 % 5)
        // + 5) % 5 = 4, and i = 5 gives 0.
        _active = ((i % _hits.Count) + _hits.Count) % _hits.Count;
        _viewer.SetActiveHit(_active);
        foreach (Button b in _results.Children.OfType<Button>())
        {
            // Only result buttons are visited; page headers are skipped by OfType, and each Tag
            // holds the row's hit index.
            b.Background = (int)b.Tag! == _active ? Ui.Res("AccentSoft") : System.Windows.Media.Brushes.Transparent;
            if ((int)b.Tag! == _active) b.BringIntoView();
        }
        // Displays a 1-based position, for example "3 / 12".
        _summary.Text = $"{_active + 1} / {_hits.Count}";
    }

    private void Step(int d)
    {
        // With no hits, Step runs the search instead, for example after Clear or before the
        // debounce timer has fired.
        if (_hits.Count == 0) { Run(); return; }
        Activate(_active + d);
    }
}
