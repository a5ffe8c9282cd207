/*
 * Shows one thumbnail per page of the attached DocumentSession in a wrapping panel, and turns
 * mouse input into page activation, selection changes, context-menu requests, drag reordering and
 * file drops. SetSession subscribes to the session's Changed event: a Pages change rebuilds every
 * item through Refresh, while a Selection change only recolours the borders. Each item keeps its
 * page index in Tag, and the click, drag and drop handlers read it back, so the grid must be
 * rebuilt whenever pages change. The selection itself lives in the session's SelectedPages as page
 * ids. _anchor holds the index that Shift ranges start from.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using PdfStudio.Core;

namespace PdfStudio.App.Controls;

/// <summary>Sidornas miniatyrer: i sidopanelen och som sidorganiseraren (läget Sidor). Klick aktiverar en sida
/// (i organiseraren markerar klick och dubbelklick aktiverar), Ctrl/Skift markerar flera (i <see cref="DocumentSession.SelectedPages"/>), högerklick ber om en meny,
/// dragning ändrar ordningen och filer som släpps mellan sidorna infogas där.</summary>
public sealed class PageGrid : ScrollViewer
{
    /// <summary>
    /// Private drag format that carries page ids. DragOver offers Move for it, Copy for files, and
    /// refuses anything else.
    /// </summary>
    private const string PagesFormat = "PdfStudio.Pages";
    private readonly WrapPanel _panel = new() { Margin = new Thickness(12), HorizontalAlignment = HorizontalAlignment.Center };
    private DocumentSession? _s;
    private double _thumbWidth;
    /// <summary>
    /// Index of the last plain or Ctrl click. A value of -1 means there is no anchor, and
    /// Shift-click then falls through to the Ctrl or plain-click case.
    /// </summary>
    private int _anchor = -1;
    /// <summary>
    /// Press position relative to the grid. It is cleared once a drag starts or a double click
    /// activates, so the following button-up is not also taken as a click.
    /// </summary>
    private Point? _pressAt;

    public event Action<int>? Activated;
    /// <summary>Organiseraren: ett klick markerar, ett dubbelklick aktiverar.</summary>
    public bool ActivateOnDoubleClick { get; init; }
    /// <summary>
    /// Passes the clicked item so a menu can be placed beside it.
    /// </summary>
    public event Action<int, FrameworkElement>? ContextRequested;
    /// <summary>
    /// Dropped paths plus the page index they should be inserted before, as computed by DropIndex.
    /// </summary>
    public event Action<string[], int>? FilesDropped;

    public PageGrid(double thumbWidth)
    {
        _thumbWidth = thumbWidth;
        Content = _panel;
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        AllowDrop = true;
        DragOver += (_, e) =>
        {
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy
                : e.Data.GetDataPresent(PagesFormat) ? DragDropEffects.Move : DragDropEffects.None;
            e.Handled = true;
        };
        Drop += OnDrop;
    }

    public void SetSession(DocumentSession? s)
    {
        // Unsubscribing from the old session keeps its changes from rebuilding this grid.
        if (_s != null) _s.Changed -= OnChanged;
        _s = s;
        // Indexes from the previous document mean nothing in the new one.
        _anchor = -1;
        if (s != null) s.Changed += OnChanged;
        Refresh();
    }

    private void OnChanged(ChangeKind k)
    {
        if (k == ChangeKind.Pages) Refresh();
        else if (k == ChangeKind.Selection) UpdateSelection();
    }

    public void SetThumbWidth(double width)
    {
        _thumbWidth = width;
        Refresh();
    }

    public void Refresh()
    {
        _panel.Children.Clear();
        if (_s == null) return;
        var s = _s;
        // Pulls the anchor back into range after pages shrink. For example, anchor 5 with 3 pages
        // becomes 2, and zero pages gives -1.
        _anchor = Math.Min(_anchor, s.Pages.Count - 1);
        for (var i = 0; i < s.Pages.Count; i++)
        {
            var entry = s.Pages[i];
            var g = s.Geometry(entry);
            // Height follows the page's aspect ratio. For example, width 120 and a 612×792 page
            // give about 155.
            var image = new Image { Width = _thumbWidth, Height = _thumbWidth * g.Height / g.Width, Stretch = Stretch.Uniform };
            // Tag is the page index the handlers read. The transparent background makes the whole
            // item hit-testable, not only the image and the number.
            var item = new StackPanel { Margin = new Thickness(8), Tag = i, Background = Brushes.Transparent };
            item.Children.Add(new Border { BorderThickness = new Thickness(3), Background = Brushes.White, Child = image });
            item.Children.Add(Ui.Text((i + 1).ToString(), 12, null, Ui.Res("Muted")).With(t => t.HorizontalAlignment = HorizontalAlignment.Center));
            item.MouseLeftButtonDown += (_, e) =>
            {
                _pressAt = e.GetPosition(this);
                // In organiser mode the second press activates the page. Clearing _pressAt stops
                // the button-up from also running Click.
                if (ActivateOnDoubleClick && e.ClickCount == 2) { _pressAt = null; Activated?.Invoke((int)item.Tag); }
            };
            item.MouseLeftButtonUp += (_, _) => { if (_pressAt != null) Click((int)item.Tag); _pressAt = null; };
            item.MouseRightButtonUp += (_, e) =>
            {
                var at = (int)item.Tag;
                // Right-clicking an unselected page selects only that page. Right-clicking inside
                // the selection keeps it, so the menu acts on all selected pages.
                if (!s.SelectedPages.Contains(s.Pages[at].Id)) Select([at], at);
                ContextRequested?.Invoke(at, item);
                e.Handled = true;
            };
            item.MouseMove += (_, e) =>
            {
                // A drag starts only once the button is held and the pointer has moved at least 6
                // units from the press.
                if (_pressAt is not { } p || e.LeftButton != MouseButtonState.Pressed || (e.GetPosition(this) - p).Length < 6) return;
                _pressAt = null;
                var at = (int)item.Tag;
                if (!s.SelectedPages.Contains(s.Pages[at].Id)) Select([at], at);
                // The data carries every selected id, not just the dragged item, and OnDrop reads
                // it back as a string array.
                DragDrop.DoDragDrop(item, new DataObject(PagesFormat, s.SelectedPages.ToArray()), DragDropEffects.Move);
            };
            _panel.Children.Add(item);
            // Thumbnails render after layout, one at a time, so a long document opens at once.
            Dispatcher.BeginInvoke(() =>
            {
                // By the time this runs, a later Refresh or SetSession may have replaced the
                // session or removed the page. In that case the render is skipped.
                if (_s != s || !s.Pages.Contains(entry)) return;
                // Renders at 1.5× the display width, with a height of at least 1. For example,
                // width 120 on a 612×792 page gives 180×232 pixels.
                int w = (int)Math.Ceiling(_thumbWidth * 1.5), h = Math.Max(1, (int)(w * g.Height / g.Width));
                image.Source = Ui.ToBitmap(s.RenderPage(entry, w, h), w, h, 96);
            }, DispatcherPriority.Background);
        }
        UpdateSelection();
    }

    /// <summary>
    /// Shift with an anchor selects the inclusive range and keeps the anchor: anchor 5 and a click
    /// on 2 selects 2 through 5. Ctrl toggles one page and moves the anchor. A plain click selects
    /// only that page and, outside organiser mode, activates it.
    /// </summary>
    private void Click(int index)
    {
        if (_s == null) return;
        var mods = Keyboard.Modifiers;
        if ((mods & ModifierKeys.Shift) != 0 && _anchor >= 0)
            Select(Enumerable.Range(Math.Min(_anchor, index), Math.Abs(index - _anchor) + 1), _anchor);
        else if ((mods & ModifierKeys.Control) != 0)
        {
            var id = _s.Pages[index].Id;
            if (!_s.SelectedPages.Remove(id)) _s.SelectedPages.Add(id);
            _anchor = index;
            _s.Emit(ChangeKind.Selection);
        }
        else
        {
            Select([index], index);
            if (!ActivateOnDoubleClick) Activated?.Invoke(index);
        }
    }

    /// <summary>
    /// Replaces the whole selection and emits Selection, which repaints the borders through
    /// OnChanged. It assumes a session is attached.
    /// </summary>
    private void Select(IEnumerable<int> indexes, int anchor)
    {
        _s!.SelectedPages.Clear();
        foreach (var i in indexes) _s.SelectedPages.Add(_s.Pages[i].Id);
        _anchor = anchor;
        _s.Emit(ChangeKind.Selection);
    }

    private void UpdateSelection()
    {
        if (_s == null) return;
        foreach (StackPanel item in _panel.Children)
        {
            var i = (int)item.Tag;
            // The index check guards items that outlive a page removal until the next Refresh.
            var selected = i < _s.Pages.Count && _s.SelectedPages.Contains(_s.Pages[i].Id);
            ((Border)item.Children[0]).BorderBrush = selected ? Ui.Res("Accent") : Ui.Res("Border");
        }
    }

    /// <summary>Index där något som släpps vid <paramref name="p"/> hamnar: före sidan under punkten, eller efter
    /// den när punkten ligger på dess högra halva.</summary>
    private int DropIndex(Point p)
    {
        // A point past every item appends at the end.
        var index = _panel.Children.Count;
        foreach (FrameworkElement item in _panel.Children)
        {
            var r = new Rect(item.TranslatePoint(new Point(), _panel), item.RenderSize);
            // Items are scanned in reading order. A point above an item's top, or on its row left
            // of its right edge, belongs to that item. Its right half adds one: a point in the
            // right half of the item tagged 2 gives 3.
            if (p.Y < r.Top || (p.Y <= r.Bottom && p.X < r.Right))
                return (int)item.Tag + (p.Y >= r.Top && p.X > r.Left + r.Width / 2 ? 1 : 0);
        }
        return index;
    }

    private void OnDrop(object sender, DragEventArgs e)
    {
        if (_s == null) return;
        var at = DropIndex(e.GetPosition(_panel));
        e.Handled = true;
        // Files are only reported to the subscriber. Read-only sessions still report them, but
        // ignore page drags.
        if (e.Data.GetData(DataFormats.FileDrop) is string[] files) { FilesDropped?.Invoke(files, at); return; }
        if (e.Data.GetData(PagesFormat) is not string[] ids || _s.ReadOnly) return;
        var s = _s;
        // The moved pages keep their document order, not the order of the dragged ids.
        var moving = s.Pages.Where(p => ids.Contains(p.Id)).ToList();
        // The insert point moves left by each moved page that stood before it.
        var target = at - s.Pages.Take(at).Count(p => ids.Contains(p.Id));
        var order = s.Pages.Where(p => !ids.Contains(p.Id)).ToList();
        order.InsertRange(Math.Clamp(target, 0, order.Count), moving);
        // A drop that leaves the order unchanged commits nothing.
        if (order.SequenceEqual(s.Pages)) return;
        // The Pages change raised here comes back through OnChanged and rebuilds the grid.
        s.Commit(ChangeKind.Pages, () => { s.Pages.Clear(); s.Pages.AddRange(order); });
    }
}
