using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using PdfStudio.App.Controls;
using PdfStudio.Core;
using PdfStudio.Core.Pdfium;
using PdfStudio.Core.Services;

namespace PdfStudio.App;

/// <summary>Öppna dokument, flikar, sidofält, högerpanel och sessionen som återställs vid nästa start.</summary>
public partial class MainWindow
{
    // ---------- dokument ----------

    private void AddSession(DocumentSession s)
    {
        _sessions.Add(s);
        // A newly added document starts in View mode on the pages tab.
        _modes[s] = Mode.View;
        _sideTab[s] = "pages";
        s.Changed += k => OnSessionChanged(s, k);
        Activate(s);
    }

    /// <summary>The viewer, thumbnails and organizer follow the document themselves; the bars,
    /// tabs, status and comments follow here.</summary>
    private void OnSessionChanged(DocumentSession s, ChangeKind k)
    {
        // Bookmarks are cached per primary source. A page change drops the cached list so it is
        // read again.
        if (k == ChangeKind.Pages) _bookmarkCache.Remove(s.Primary);
        // For a background document only the tab (name and unsaved marker) needs updating.
        if (s != _active) { RenderTabs(); return; }
        if (k is ChangeKind.Annots or ChangeKind.Pages) _comments.Refresh();
        if (k is ChangeKind.Meta or ChangeKind.Selection) RenderAll();
    }

    private void Activate(DocumentSession s)
    {
        // Remember the page of the document being left so it can be restored on return.
        if (_active != null && _active != s) _pageOf[_active] = _viewer.CurrentPage;
        var changed = _active != s;
        _active = s;
        if (changed)
        {
            ShowInPanels(s);
            _viewer.SetTool(DefaultTool(CurrentMode));
            if (_pageOf.TryGetValue(s, out var page))
                Dispatcher.BeginInvoke(() => { if (S == s) _viewer.ScrollToPage(page); }, DispatcherPriority.Background);
        }
        RenderAll();
    }

    /// <summary>The viewer, thumbnails, organizer and panels all show <paramref name="s"/>.</summary>
    private void ShowInPanels(DocumentSession? s)
    {
        _viewer.SetSession(s);
        _thumbs.SetSession(s);
        _organizer.SetSession(s);
        _comments.SetSession(s);
        _search.SetSession(s);
        _redact.SetSession(s);
    }

    private async Task CloseSessionAsync(DocumentSession s)
    {
        if (!await ConfirmCloseAsync(s)) return;
        // Saved while s is still listed, so its last page is recorded before its _pageOf entry is
        // removed.
        SaveSessionState();
        var i = _sessions.IndexOf(s);
        _sessions.Remove(s);
        _modes.Remove(s);
        _sideTab.Remove(s);
        _pageOf.Remove(s);
        if (_active == s)
        {
            _active = null;
            // The neighbour takes the closed tab's place. For example, closing index 2 of 3
            // activates index min(2, 1) = 1.
            if (_sessions.Count > 0) Activate(_sessions[Math.Min(i, _sessions.Count - 1)]);
            else
            {
                ShowInPanels(null);
                SetRightPanel("none");
                RenderAll();
            }
        }
        else RenderAll();
        // Disposed last, after no panel shows it any more.
        s.Dispose();
    }

    private void RenderAll()
    {
        BuildFileTools();
        BuildModeBar();
        BuildRightTools();
        RenderTabs();
        RenderSubBar();
        RenderSidebar();
        RenderStatus();
        UpdateContentVisibility();
        // A trailing dot in the title marks unsaved changes.
        Title = S is { } s ? $"{s.Name}{(s.Dirty ? " •" : "")} – PdfStudio" : "PdfStudio";
    }

    private void RenderTabs()
    {
        var strip = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var s in _sessions)
        {
            var close = Ui.Tool("close", null, "Stäng (Ctrl+W)", () => _ = CloseSessionAsync(s), small: true);
            var header = new StackPanel { Orientation = Orientation.Horizontal };
            header.Children.Add(Ui.Text(s.Name + (s.Dirty ? " •" : ""), 12.5, s == _active ? FontWeights.SemiBold : null).With(t => t.VerticalAlignment = VerticalAlignment.Center));
            header.Children.Add(close);
            var tab = new Border
            {
                Child = header, Padding = new Thickness(12, 3, 4, 3), Cursor = System.Windows.Input.Cursors.Hand,
                Background = s == _active ? Ui.Res("Surface") : Brushes.Transparent, ToolTip = s.FilePath ?? s.Name,
                BorderBrush = s == _active ? Ui.Res("Accent") : Brushes.Transparent, BorderThickness = new Thickness(0, 0, 0, 2),
            };
            tab.MouseDown += (_, e) => TabHeaderMouseDown(s, close, e);
            tab.MouseUp += (_, e) => TabHeaderMouseUp(s, e);
            strip.Children.Add(tab);
        }
        TabsBorder.Child = strip;
        // The tab strip is hidden when no document is open and in full screen.
        TabsBorder.Visibility = _sessions.Count == 0 || _fullscreen ? Visibility.Collapsed : Visibility.Visible;
    }

    private void UpdateContentVisibility()
    {
        var s = S;
        var pages = s != null && CurrentMode == Mode.Pages;
        _home.Visibility = s == null ? Visibility.Visible : Visibility.Collapsed;
        _organizerHost.Visibility = pages ? Visibility.Visible : Visibility.Collapsed;
        _viewer.Visibility = s != null && !pages ? Visibility.Visible : Visibility.Collapsed;
        if (s == null) BuildHome();
    }

    // ---------- sidofält ----------

    private void RenderSidebar()
    {
        var s = S;
        // Hidden in Pages mode, where the organizer already shows the pages.
        SideBar.Visibility = s != null && Settings.SidebarOpen && CurrentMode != Mode.Pages && !_fullscreen ? Visibility.Visible : Visibility.Collapsed;
        SideTabs.Children.Clear();
        if (s == null) { SideContent.Content = null; return; }
        var tab = _sideTab.GetValueOrDefault(s, "pages");
        SideTabs.Children.Add(SidebarTab(s, tab, "Sidor", "fitPage", "pages", "Sidor"));
        SideTabs.Children.Add(SidebarTab(s, tab, "Bokmärken", "bookmark", "bookmarks", "Bokmärken"));
        SideTabs.Children.Add(SidebarTab(s, tab, "Kommentarer", "note", "comments", "Kommentarer"));
        SideContent.Content = tab switch { "bookmarks" => BookmarkTree(s), "comments" => _comments, _ => _thumbs };
    }

    private ScrollViewer BookmarkTree(DocumentSession s)
    {
        if (!_bookmarkCache.TryGetValue(s.Primary, out var marks))
            _bookmarkCache[s.Primary] = marks = s.Sources[s.Primary].Pdf.GetBookmarks();
        var tree = new TreeView { BorderThickness = new Thickness(0), Background = Brushes.Transparent, Margin = new Thickness(4) };
        void Add(ItemCollection items, List<Bookmark> list)
        {
            foreach (var b in list)
            {
                var item = new TreeViewItem { Header = b.Title, Tag = b, IsExpanded = true };
                Add(item.Items, b.Children);
                items.Add(item);
            }
        }
        Add(tree.Items, marks);
        tree.SelectedItemChanged += (_, e) => GoToBookmark(s, e.NewValue);
        return new ScrollViewer { Content = tree, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    private void ToggleSidebar()
    {
        Settings.SidebarOpen = !Settings.SidebarOpen;
        Settings.Save();
        RenderSidebar();
        RenderSubBar();
    }

    // ---------- högerpanel ----------

    private void SetRightPanel(string which)
    {
        // Leaving search or redact removes their hits from the pages. Switching between the same
        // panel keeps them.
        if (_right == "search" && which != "search") _search.Clear();
        if (_right == "redact" && which != "redact") _redact.Clear();
        _right = which;
        RightPanel.Child = which switch { "search" => _search, "redact" => _redact, _ => null };
        RightPanel.Visibility = RightPanel.Child == null ? Visibility.Collapsed : Visibility.Visible;
        // Focus is set at Input priority, after the panel has entered the tree.
        if (which == "search") Dispatcher.BeginInvoke(() => _search.FocusInput(), DispatcherPriority.Input);
        BuildRightTools();
        RenderSubBar();
    }

    private void ToggleSearch() => ToggleRight("search");

    private void ToggleRight(string which) => SetRightPanel(_right == which ? "none" : which);

    // ---------- visare ----------

    private void OnPageChanged(int page)
    {
        if (S is { } s) _pageOf[s] = page;
        // The page box is not overwritten while the user is typing in it.
        if (_pageBox is { IsKeyboardFocusWithin: false }) _pageBox.Text = (page + 1).ToString();
        RenderStatus();
    }

    private void UpdateZoomText()
    {
        if (_zoomText != null) _zoomText.Text = $"{Math.Round(_viewer.Zoom * 100)} %";
    }

    private void SetTool(Tool t)
    {
        // Only shapes are remembered, so the shapes button keeps showing the last shape picked.
        if (Shapes.Any(x => x.tool == t)) _lastShape = t;
        _viewer.SetTool(t);
    }

    /// <summary>Former i en knapp: visar den senast valda formen och öppnar en meny med alla.</summary>
    private ToggleButton ShapesButton(Tool current, bool ro)
    {
        var active = Shapes.Any(x => x.tool == current);
        var shown = Shapes.First(x => x.tool == (active ? current : _lastShape));
        var button = Ui.Toggle(shown.icon, shown.name, shown.tip, active, () => { }, !ro);
        button.Click += (_, _) =>
        {
            // The toggle flips itself on click; resetting it keeps the button in step with the
            // actual tool, which the menu sets.
            button.IsChecked = active;
            var menu = new ContextMenu { PlacementTarget = button, Placement = PlacementMode.Bottom };
            foreach (var (tool, icon, name, tip) in Shapes)
            {
                var item = new MenuItem { Header = name, Icon = Icons.Get(icon, 16), ToolTip = tip, IsChecked = tool == current };
                item.Click += (_, _) => SetTool(tool);
                menu.Items.Add(item);
            }
            menu.IsOpen = true;
        };
        return button;
    }

    private void ShowZoomMenu(FrameworkElement anchor)
    {
        var menu = new ContextMenu { PlacementTarget = anchor, Placement = PlacementMode.Bottom };
        foreach (var percent in new[] { 50, 75, 100, 125, 150, 200, 300, 400 })
            AddZoomMenuItem(menu, $"{percent} %", () => _viewer.SetZoom(percent / 100.0));
        menu.Items.Add(new Separator());
        AddZoomMenuItem(menu, "Anpassa till bredd", Viewer_FitWidth);
        AddZoomMenuItem(menu, "Anpassa till sida", Viewer_FitPage);
        menu.IsOpen = true;
    }

    private static bool IsInside(DependencyObject d, DependencyObject ancestor)
    {
        // Climbs visual parents, and logical parents for elements that are not Visuals.
        for (DependencyObject? x = d; x != null; x = x is Visual ? VisualTreeHelper.GetParent(x) : LogicalTreeHelper.GetParent(x))
            if (x == ancestor) return true;
        return false;
    }

    // ---------- session och omstart ----------

    /// <summary>Filerna som var öppna och sidan som lästes i varje fil.</summary>
    private sealed class SessionState
    {
        public List<string> Open { get; set; } = [];
        public Dictionary<string, int> Pages { get; set; } = [];
    }

    private static string SessionStatePath => Path.Combine(AppPaths.DataDir, "session.json");

    private static SessionState LoadSessionState()
    {
        // A missing or unreadable file gives an empty state.
        try { return JsonSerializer.Deserialize<SessionState>(File.ReadAllText(SessionStatePath)) ?? new(); }
        catch { return new(); }
    }

    private void SaveSessionState()
    {
        // Not saved during restore, so a partly reopened set does not replace the stored one.
        if (_restoring) return;
        if (_active != null) _pageOf[_active] = _viewer.CurrentPage;
        // The stored state is loaded first so pages of recent files that are not open are kept.
        var state = LoadSessionState();
        state.Open = [.. _sessions.Where(s => s.FilePath != null).Select(s => s.FilePath!)];
        // A document with no recorded page is saved as page 0.
        foreach (var s in _sessions.Where(s => s.FilePath != null)) state.Pages[s.FilePath!] = _pageOf.GetValueOrDefault(s);
        // Pages are remembered for open and recent files only, so the file stays small.
        foreach (var path in state.Pages.Keys.Where(p => !state.Open.Contains(p) && !Settings.RecentFiles.Contains(p)).ToList()) state.Pages.Remove(path);
        // Failing to write the file is ignored.
        try { File.WriteAllText(SessionStatePath, JsonSerializer.Serialize(state)); } catch { }
    }

    /// <summary>Öppnar dokumenten från förra gången.</summary>
    public async Task RestoreSessionAsync()
    {
        // Files that no longer exist are skipped.
        var files = LoadSessionState().Open.Where(File.Exists).ToArray();
        if (files.Length == 0) return;
        _restoring = true;
        try { await OpenPathsAsync(files); }
        finally { _restoring = false; }
    }

    private void ResumeAtLastPage(DocumentSession s)
    {
        // Page 0 needs no scrolling. A page beyond the end is ignored, since the file may have
        // changed.
        if (s.FilePath == null || !LoadSessionState().Pages.TryGetValue(s.FilePath, out var page) || page <= 0 || page >= s.Pages.Count) return;
        _pageOf[s] = page;
        Dispatcher.BeginInvoke(() => { if (S == s) _viewer.ScrollToPage(page); }, DispatcherPriority.Background);
    }

    /// <summary>Startar om PdfStudio med samma dokument, efter att osparade ändringar har fått svar.</summary>
    private async Task RestartAsync()
    {
        foreach (var s in _sessions.ToList())
            if (!await ConfirmCloseAsync(s)) return;
        SaveSessionState();
        App.Current.RestartRequested = true;
        _closeConfirmed = true;
        Close();
    }
}
