/*
 * Handles the main window's keyboard shortcuts, the view menu with page layout and theme,
 * fullscreen switching, tab cycling and file drops, plus small builders for rows, combo boxes and
 * an editable file list. OnKey checks keys in a fixed order: Ctrl combinations first, then the
 * fullscreen keys, then it stops for text fields or when there is no session, then paging,
 * temporary hand, Escape, Delete and the single-letter tool keys. Layout and theme choices are
 * written to Settings and saved at once. Fullscreen keeps the previous window state in
 * _beforeFullscreen so that leaving can restore it.
 */
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using MediaColor = System.Windows.Media.Color;
using Point = System.Windows.Point;
using PdfStudio.App.Controls;
using PdfStudio.App.Panels;
using PdfStudio.App.Services;
using PdfStudio.Core;
using PdfStudio.Core.Services;

namespace PdfStudio.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// The order of checks matters: every Ctrl combination returns early, so Ctrl+letter never
    /// reaches the single-letter tool keys further down, and focused text fields only lose Ctrl
    /// shortcuts, F11 and nothing else.
    /// </summary>
    private void OnKey(object sender, KeyEventArgs e)
    {
        // s is read once; while it is null, only opening files, tab cycling and F11 work, and
        // everything past the text-input check is skipped.
        var s = S;
        var ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
        var shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
        // With focus in a TextBox, PasswordBox or ComboBox, plain letters, arrows, Delete and
        // Ctrl+Z/Y are left to that control.
        var textInput = Keyboard.FocusedElement is TextBox or PasswordBox or ComboBox;
        // When Alt is held, WPF reports Key.System and puts the real key in SystemKey, so
        // combinations are matched on the real key.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        if (ctrl)
        {
            // Assumed handled; only the default branch clears it, so unknown Ctrl combinations
            // still bubble on.
            var handled = true;
            switch (key)
            {
                case Key.O: _ = OpenDialogAsync(); break;
                case Key.S: if (s != null) _ = SaveAsync(shift); break;
                case Key.P: if (s != null) _ = PrintAsync(); break;
                case Key.W: if (s != null) _ = CloseSessionAsync(s); break;
                case Key.F: if (s != null) SetRightPanel("search"); break;
                case Key.Tab: CycleTab(shift ? -1 : 1); break;
                // The when guards send Ctrl+Z/Y in a text field to the default branch, leaving the
                // text box's own undo and redo intact.
                case Key.Z when !textInput: if (s != null) s.Undo(); break;
                case Key.Y when !textInput: if (s != null) s.Redo(); break;
                // Both the main keyboard and the numeric keypad plus and minus keys zoom.
                case Key.OemPlus: case Key.Add: if (s != null) _viewer.ZoomStep(true); break;
                case Key.OemMinus: case Key.Subtract: if (s != null) _viewer.ZoomStep(false); break;
                case Key.D0: case Key.NumPad0: if (s != null) Viewer_FitWidth(); break;
                default: handled = false; break;
            }
            // Even an unhandled Ctrl combination returns here rather than falling through to the
            // plain-key handling.
            if (handled) e.Handled = true;
            return;
        }
        // F11 växlar helskärm.
        if (key == Key.F11) { SetFullscreen(!_fullscreen); e.Handled = true; return; }
        // Esc avslutar helskärm
        if (key == Key.Escape && _fullscreen && !textInput) { SetFullscreen(false); e.Handled = true; return; }
        // Past this point s is known to be non-null.
        if (textInput || s == null) return;
        // Bläddra med piltangenterna i helskärm och enkelsida.
        if (CurrentMode == Mode.View && (_viewer.Layout == PageLayout.Single || _fullscreen) &&
            key is Key.Right or Key.Left or Key.PageDown or Key.PageUp)
        {
            // Two-page layout turns a spread at a time; StepPage leaves the clamping to
            // ScrollToPage.
            _viewer.StepPage((key == Key.Right || key == Key.PageDown) ? 1 : -1);
            // Arrow paging only applies in View mode with single-page layout or fullscreen; in
            // other cases the arrows pass on to the viewer.
            e.Handled = true;
            return;
        }
        // Mellanslag håller tillfälligt Hand: släpper man, återgår man till verktyget.
        if (key == Key.Space && !e.IsRepeat && CurrentMode != Mode.Pages)
        {
            // The IsRepeat check keeps a held space bar from calling this again on each
            // auto-repeat.
            _viewer.SetTempHand(true);
            e.Handled = true;
            return;
        }
        // In fullscreen without text focus, Escape has already returned above, so this clearing
        // runs only outside fullscreen.
        if (key == Key.Escape)
        {
            if (s.SelectedAnnotId != null) _viewer.SelectAnnot(null);
            _viewer.ClosePopups();
            _viewer.ClearTextSelection();
            // Redact mode keeps its current tool on Escape; every other mode returns to Select.
            if (_viewer.Tool != Controls.Tool.Select && CurrentMode != Mode.Redact) _viewer.SetTool(Controls.Tool.Select);
            e.Handled = true;
            return;
        }
        if (key == Key.Delete)
        {
            // A selected annotation takes priority over selected pages, and the key is marked
            // handled even when nothing was deleted.
            if (s.SelectedAnnotId != null) _viewer.DeleteSelected();
            else if (CurrentMode == Mode.Pages && s.SelectedPages.Count > 0) DeletePages(SelectedPages());
            e.Handled = true;
            return;
        }
        // Pages mode has no drawing tools, so letter keys, Home and End do nothing there.
        if (CurrentMode == Mode.Pages) return;
        (Mode m, Controls.Tool t)? tool = key switch
        {
            Key.V => (CurrentMode, Controls.Tool.Select),
            Key.H => (CurrentMode, Controls.Tool.Hand),
            Key.U => (Mode.Comment, Controls.Tool.Highlight),
            Key.N => (Mode.Comment, Controls.Tool.Note),
            Key.T => (Mode.Comment, Controls.Tool.FreeText),
            Key.P => (Mode.Comment, Controls.Tool.Ink),
            Key.R => (Mode.Redact, Controls.Tool.RedactArea),
            _ => null
        };
        // Home and End are checked before any tool is applied; End scrolls to index Pages.Count -
        // 1.
        if (key == Key.Home) { _viewer.ScrollToPage(0); e.Handled = true; return; }
        if (key == Key.End) { _viewer.ScrollToPage(s.Pages.Count - 1); e.Handled = true; return; }
        if (tool != null)
        {
            var (m, t) = tool.Value;
            // V and H carry CurrentMode, so they never switch mode. Pressing U in View mode gives
            // (Comment, Highlight), which switches to Comment and then picks Highlight.
            if (m != CurrentMode && t is not (Controls.Tool.Select or Controls.Tool.Hand)) SetMode(m);
            _viewer.SetTool(t);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Null or any unknown string falls back to Continuous, the same default SetPageLayout writes
    /// for Continuous.
    /// </summary>
    private static PageLayout ParseLayout(string? s) => s switch { "single" => PageLayout.Single, "two" => PageLayout.Two, _ => PageLayout.Continuous };

    private void SetPageLayout(PageLayout layout)
    {
        _viewer.SetLayout(layout);
        // The strings written here are the ones ParseLayout reads back.
        Settings.PageLayout = layout switch { PageLayout.Single => "single", PageLayout.Two => "two", _ => "continuous" };
        Settings.Save();
        RenderSubBar();
    }

    /// <summary>
    /// The menu is built fresh each time it opens, so the check marks and the theme icon show the
    /// current state.
    /// </summary>
    private void ShowViewMenu(FrameworkElement anchor)
    {
        var menu = new ContextMenu { PlacementTarget = anchor, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        // Local helper; a null check leaves IsChecked unset, and the shortcut hint appears as a
        // tooltip.
        void Add(string label, string? icon, bool? check, Action act, string? shortcutHint = null)
        {
            var mi = new MenuItem { Header = label };
            if (icon != null) mi.Icon = Icons.Get(icon, 16);
            if (check != null) mi.IsChecked = check.Value;
            mi.Click += (_, _) => act();
            if (shortcutHint != null) mi.ToolTip = shortcutHint;
            menu.Items.Add(mi);
        }
        Add("Rullande sidor", "scroll", _viewer.Layout == PageLayout.Continuous, () => SetPageLayout(PageLayout.Continuous));
        Add("En sida i taget", "onePage", _viewer.Layout == PageLayout.Single, () => SetPageLayout(PageLayout.Single));
        Add("Två sidor bredvid varandra", "twoPages", _viewer.Layout == PageLayout.Two, () => SetPageLayout(PageLayout.Two));
        menu.Items.Add(new Separator());
        Add("Mörka sidor (läsläge)", "moon", _viewer.Options.DarkPages, ToggleDarkPages);
        Add("Helskärm", "fullscreen", _fullscreen, () => SetFullscreen(!_fullscreen), "F11");
        menu.Items.Add(new Separator());
        // Utseende (ljust/mörkt) från menyn.
        var themeMenu = new MenuItem { Header = "Utseende" };
        // The icon follows the theme currently in effect, not the saved choice.
        themeMenu.Icon = Icons.Get(Services.Theme.IsDark ? "moon" : "sun", 16);
        foreach (var (key, label) in new[] { ("light", "Ljust"), ("dark", "Mörkt"), ("system", "Som Windows") })
        {
            var k = key;
            var mi = new MenuItem { Header = label, IsChecked = Settings.Theme == k };
            mi.Click += (_, _) => SetTheme(k);
            themeMenu.Items.Add(mi);
        }
        menu.Items.Add(themeMenu);
        menu.IsOpen = true;
    }

    /// <summary>Ljust / mörkt / som Windows – sparas; ändras utseendet erbjuds en omstart.</summary>
    internal void SetTheme(string key)
    {
        // Picking the already saved theme does nothing.
        if (Settings.Theme == key) return;
        Settings.Theme = key;
        Settings.Save();
        var wasDark = Services.Theme.IsDark;
        // A restart is offered only when the resolved darkness differs from the current one.
        // Example: switching from "light" to "system" while Windows is light resolves to false ==
        // false, so no toast appears.
        if (Services.Theme.ResolveDark(key) == wasDark) return; // ljust <-> som Windows i ljust läge
        _feedback.Toast("Utseendet ändras när PdfStudio startas om.", ToastKind.Info, ("Starta om nu", () => _ = RestartAsync()), 10);
    }

    /// <summary>Helskärm (presentationsläge): dold titelrad och verktyg, bläddring med piltangenterna.</summary>
    internal void SetFullscreen(bool on)
    {
        // Repeated calls with the same value do nothing, so _beforeFullscreen is not overwritten
        // by the fullscreen state itself.
        if (on == _fullscreen) return;
        _fullscreen = on;
        if (on)
        {
            _beforeFullscreen = (WindowState, WindowStyle, ResizeMode);
            // Going through Normal before the style change and maximizing afterwards makes the
            // maximize take effect with the borderless style.
            WindowState = WindowState.Normal;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            WindowState = WindowState.Maximized;
        }
        else if (_beforeFullscreen is { } b)
        {
            // Restoring also goes through Normal before the saved style, resize mode and state are
            // applied.
            WindowState = WindowState.Normal;
            WindowStyle = b.Style;
            ResizeMode = b.Resize;
            WindowState = b.State;
        }
        var v = on ? Visibility.Collapsed : Visibility.Visible;
        ToolbarBorder.Visibility = v;
        TabsBorder.Visibility = v;
        StatusBorder.Visibility = v;
        // The right panel is hidden on entry; the sub-bar and sidebar are re-rendered in both
        // directions.
        if (on) RightPanel.Visibility = Visibility.Collapsed;
        RenderSubBar();
        RenderSidebar();
        if (on) _feedback.Toast("Helskärm – tryck Esc eller F11 för att avsluta. Bläddra med piltangenterna.", ToastKind.Info);
    }

    private void CycleTab(int d)
    {
        // Fewer than two sessions or no active one leaves the tab unchanged.
        if (_sessions.Count < 2 || _active == null) return;
        var i = _sessions.IndexOf(_active);
        // Adding Count keeps the index positive before the modulo. Example: three sessions, i = 0,
        // d = -1 gives (0 - 1 + 3) % 3 = 2, wrapping to the last tab.
        Activate(_sessions[(i + d + _sessions.Count) % _sessions.Count]);
    }

    private void OnFileDrop(object sender, DragEventArgs e)
    {
        // A drop that a child element has already marked handled is ignored here.
        if (e.Handled) return;
        if (e.Data.GetData(DataFormats.FileDrop) is string[] files && files.Length > 0)
        {
            e.Handled = true;
            _ = OpenPathsAsync(files);
        }
    }

    // -----------------------------------------------------------------------
    // Sidomeny (verktygsknappar till vänster)
    // -----------------------------------------------------------------------
    private static readonly (Controls.Tool tool, string icon, string name, string tip)[] Shapes =
    {
        (Controls.Tool.Rect, "rect", "Rektangel", "Rita en rektangel"),
        (Controls.Tool.Ellipse, "ellipse", "Ellips", "Rita en cirkel eller ellips"),
        (Controls.Tool.Line, "line", "Linje", "Rita en rak linje (håll Skift för 45°)"),
        (Controls.Tool.Arrow, "arrow", "Pil", "Rita en pil som pekar på något (håll Skift för 45°)"),
        (Controls.Tool.Whiteout, "whiteout", "Överskrivning", "Täck över med en vit ruta (inte säker maskering)"),
    };

    // --- OCR --------------------------------------------------------------
    private void ShowOcrNeededDialog()
    {
        RunOcrAsync(true, false);
    }
    // -----------------------------------------------------------------------
    // Små gränssnittshjälpmetoder
    // -----------------------------------------------------------------------
    internal static StackPanel Row(params UIElement[] items)
    {
        // A horizontal row with a 6-unit bottom margin, used to stack controls in dialogs.
        var r = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
        foreach (var i in items) r.Children.Add(i);
        return r;
    }

    /// <summary>
    /// The null-forgiving S! means callers may only use this while S is set.
    /// </summary>
    private bool IsRangeSelected(PageEntry p) => S!.SelectedPages.Contains(p.Id);

    /// <summary>
    /// Each item keeps its key in Tag and shows Label, so callers read the Tag of the selected
    /// item.
    /// </summary>
    internal static ComboBox Combo(params (string Tag, string Label)[] items)
    {
        var cb = new ComboBox();
        foreach (var (tag, label) in items) cb.Items.Add(new ComboBoxItem { Content = label, Tag = tag });
        return cb;
    }

    // -----------------------------------------------------------------------
    // Omvandlingsfel med förklaringar
    // -----------------------------------------------------------------------
    private sealed class ConversionException : Exception
    {
        /// <summary>
        /// The code string also becomes the exception message; Detail defaults to empty.
        /// </summary>
        public ConversionException(string code, string file, string detail = "") : base(code)
        {
            Code = code; File = file; Detail = detail;
        }
        public string Code { get; }
        public string File { get; }
        public string Detail { get; }
    }

    /// <summary>Liten redigerad lista med filer (ordning + ta bort + dra filer hit).</summary>
    private sealed class FileListEditor
    {
        /// <summary>
        /// View is the outer bordered box to place in a dialog; Files is the ordered path list
        /// callers read back; List holds the rendered rows.
        /// </summary>
        public readonly Border View;
        public readonly List<string> Files = new();
        public readonly StackPanel List = new();
        public FileListEditor(IEnumerable<string> initial)
        {
            Files.AddRange(initial);
            View = new Border
            {
                BorderBrush = Ui.Res("Border"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
                MinHeight = 120, MaxHeight = 300, Background = Ui.Res("Subtle"),
                Child = new ScrollViewer { Content = List, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }
            };
            View.AllowDrop = true;
            // Files dropped on the box are appended; the drop is marked handled even when it
            // carried no files.
            View.Drop += (_, e) =>
            {
                if (e.Data.GetData(System.Windows.DataFormats.FileDrop) is string[] p) Add(p);
                e.Handled = true;
            };
            Render();
        }

        /// <summary>
        /// Files are appended without checking for duplicates.
        /// </summary>
        public void Add(IEnumerable<string> files) { Files.AddRange(files); Render(); }

        private void Render()
        {
            // Every change rebuilds all rows from Files, so each row's actions always act on the
            // current order.
            List.Children.Clear();
            if (Files.Count == 0)
                List.Children.Add(new TextBlock { Text = "Inga filer tillagda ännu. Dra hit filer eller klicka på Lägg till.", Foreground = Ui.Res("Faint"), Margin = new Thickness(12, 40, 12, 0), HorizontalAlignment = System.Windows.HorizontalAlignment.Center });
            for (int i = 0; i < Files.Count; i++)
            {
                // idx copies the loop variable, because a for loop's i is shared, and the click
                // lambdas would otherwise all see its final value.
                int idx = i;
                var row = new DockPanel { Margin = new Thickness(8, 2, 4, 2) };
                var del = Ui.Tool("close", null, "Ta bort", () => { Files.RemoveAt(idx); Render(); }, true);
                // The last argument is idx < Files.Count - 1 for down and idx > 0 for up, the
                // conditions under which the swap has a neighbour.
                var down = Ui.Tool("down", null, "Flytta ned", () => { (Files[idx], Files[idx + 1]) = (Files[idx + 1], Files[idx]); Render(); }, idx < Files.Count - 1);
                var up = Ui.Tool("up", null, "Flytta upp", () => { (Files[idx], Files[idx - 1]) = (Files[idx - 1], Files[idx]); Render(); }, idx > 0);
                // Docked right in the order close, down, up, so close ends up rightmost and the
                // file name fills the rest.
                foreach (var b in new[] { del, down, up }) { DockPanel.SetDock(b, System.Windows.Controls.Dock.Right); row.Children.Add(b); }
                var kind = PdfStudio.Core.Services.Converter.KindOf(Files[i]);
                // PDFs get the filePdf icon in the Danger colour, images the image icon, and any
                // other kind the fileWord icon, both in Accent.
                row.Children.Add(new ContentControl { Content = Icons.Get(kind == PdfStudio.Core.Services.DocKind.Pdf ? "filePdf" : kind == PdfStudio.Core.Services.DocKind.Image ? "image" : "fileWord", 18, Ui.Res(kind == PdfStudio.Core.Services.DocKind.Pdf ? "Danger" : "Accent")), Margin = new Thickness(0, 0, 8, 0) });
                row.Children.Add(new TextBlock { Text = System.IO.Path.GetFileName(Files[i]), ToolTip = Files[i], VerticalAlignment = System.Windows.VerticalAlignment.Center, TextTrimming = System.Windows.TextTrimming.CharacterEllipsis });
                List.Children.Add(new Border { Background = Ui.Res("Surface"), BorderBrush = Ui.Res("Border"), BorderThickness = new Thickness(0, 0, 0, 1), Child = row });
            }
        }
    }
}
