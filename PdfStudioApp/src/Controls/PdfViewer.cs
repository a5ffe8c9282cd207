/*
 * Displays a document session's pages as a scrollable stack of page panels and turns mouse and
 * keyboard input on them into annotation edits, text selection and form-field entry. Page bitmaps
 * are produced lazily: scrolling, zooming and resizing all funnel into ScheduleRender, whose
 * background-priority loop renders the page nearest the viewport centre first and repeats until no
 * nearby page's bitmap is stale for the current scale K. Overlays (search hits, text selection,
 * annotation shapes, decorations, field widgets) are redrawn from the session on page, annotation
 * and selection change events. A gesture in progress is tracked by _drag and the _drag* fields
 * across OnPageDown, OnPageMove and OnPageUp. Annotation edits go through the session's Commit,
 * whose Changed event calls back into Rebuild or RefreshAnnots, and popovers, the note popup and
 * the inline free-text editor live on a page's Overlay canvas and are closed or committed before a
 * new gesture starts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using PdfStudio.App.Dialogs;
using PdfStudio.Core;
using PdfStudio.Core.Writing;

namespace PdfStudio.App.Controls;

/// <summary>
/// Multi-page viewer with annotation overlays, selection, and tools — the editing
/// surface. Pages are WPF panels (image + overlay) stacked in a scroll view; rendering
/// is virtualized to the visible region.
/// </summary>
public sealed class PdfViewer : ScrollViewer
{
    /// <summary>
    /// PDF points are 1/72 inch and WPF device-independent pixels 1/96 inch, so one point is 96/72
    /// ≈ 1.333 dip; K multiplies this by Zoom, e.g. 150 % zoom gives 2.0 dip per point.
    /// </summary>
    public const double PtToDip = 96.0 / 72.0;
    /// <summary>
    /// The scroll content; its children are PageViews directly, or horizontal rows of two PageViews
    /// in two-page layout.
    /// </summary>
    private readonly StackPanel _stack = new();
    /// <summary>
    /// Every PageView in document order; because two-page rows also sit in _stack, indices into
    /// _views, not into _stack.Children, are page indices.
    /// </summary>
    private readonly List<PageView> _views = new();
    private DocumentSession? _s;
    /// <summary>
    /// The page last reported through PageChanged, so the event fires only when the current page
    /// actually differs.
    /// </summary>
    private int _lastPage;
    /// <summary>
    /// While set, EffectiveTool reports Hand without touching Tool, so the chosen tool comes back
    /// when it is cleared.
    /// </summary>
    private bool _tempHand;
    private List<SearchHit> _hits = new();
    /// <summary>
    /// Index into _hits of the emphasised search hit, or -1 when none is active.
    /// </summary>
    private int _activeHit = -1;

    // Text selection.
    private PageView? _selPage;
    /// <summary>
    /// The selection is the half-open character range from _selA up to but excluding _selB on
    /// _selPage; -1 in both means no selection, and _selB must exceed _selA before anything is
    /// drawn or copied.
    /// </summary>
    private int _selA = -1, _selB = -1;

    // Popovers.
    private Border? _popover, _notePopup;
    /// <summary>
    /// Saves the open note popup's text; ClosePopups invokes it before removing the popup, so
    /// clearing it first discards the edit.
    /// </summary>
    private Action? _notePopupCommit;
    private TextBox? _editor;
    private PageView? _editorPage;
    /// <summary>
    /// View-space rectangle the inline editor was opened at; CommitEditor converts it back to PDF
    /// space, extended down to the editor's grown height.
    /// </summary>
    private Rect _editorRect;
    /// <summary>
    /// Null while the editor is creating a new free-text annotation; otherwise the annotation being
    /// edited.
    /// </summary>
    private Annot? _editorAnnot;

    /// <summary>
    /// The only page left visible in single-page layout; it is meaningful only while Layout is
    /// Single.
    /// </summary>
    private int _singleIndex;

    public double Zoom { get; private set; } = 1.0;
    public ZoomMode ZoomMode { get; private set; } = ZoomMode.Custom;
    public Tool Tool { get; private set; } = Tool.Select;
    public ToolOptions Options { get; } = new();
    /// <summary>
    /// Supplies the author name stored on each new annotation; the default returns null.
    /// </summary>
    public Func<string?> Author { get; set; } = () => null;
    public DocumentSession? Session => _s;
    /// <summary>
    /// The dip-per-point scale handed to every PageView; RenderedK is compared against it to decide
    /// whether a page bitmap is stale.
    /// </summary>
    public double K => Zoom * PtToDip;

    private const double TwoPageGap = 14; // dip between the two pages of a spread

    public event Action<int>? PageChanged;
    public event Action? ZoomChanged, ToolChanged, AnnotSelectionChanged;
    public event Action? SignaturePlaced;

    /// <summary>
    /// One converted bitmap per SignatureImage instance; the weak table lets an entry go once its
    /// SignatureImage is no longer referenced elsewhere, and GetValue builds it on first use.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<SignatureImage, System.Windows.Media.Imaging.BitmapSource>
        SignatureBitmaps = new();
    /// <summary>Cached image of a signature's transparent cutout (so the canvas shows the
    /// document behind it, exactly as it lands — not the white card it includes on file).</summary>
    public static System.Windows.Media.Imaging.BitmapSource SignatureBitmap(SignatureImage img) =>
        SignatureBitmaps.GetValue(img, i => Ui.ToBitmap(i.Bgra, i.Width, i.Height, 96));

    /// <summary>
    /// The stack margins set here (24 left and right, 20 top and bottom) are the numbers
    /// ApplyZoomMode subtracts from the viewport and TopOf and LeftOf add back when turning page
    /// positions into scroll offsets.
    /// </summary>
    public PdfViewer()
    {
        _stack.Margin = new Thickness(24, 20, 24, 20);
        _stack.HorizontalAlignment = HorizontalAlignment.Center;
        Content = _stack;
        HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        Background = Ui.Res("CanvasBg");
        Focusable = true;
        Services.Loc.SetNoTranslate(this, true);
        // Wheel events are taken in the preview phase so Ctrl+wheel zoom and single-page turning
        // can mark them handled before the ScrollViewer scrolls.
        PreviewMouseWheel += OnWheel;
        ScrollChanged += OnViewerScrollChanged;
        SizeChanged += OnViewerSizeChanged;
        // This handler only starts middle-button panning; left and right buttons are handled per
        // page by the handlers wired up in Rebuild.
        PreviewMouseDown += OnViewerMouseDown;
    }

    /// <summary>
    /// Detaches from the old session first so its later changes no longer redraw this viewer, then
    /// resets everything tied to the old document (popups, search hits, text selection) and
    /// rebuilds from the top.
    /// </summary>
    public void SetSession(DocumentSession? s)
    {
        if (_s != null) _s.Changed -= OnSessionChanged;
        ClosePopups();
        _s = s;
        _hits = new();
        _activeHit = -1;
        ClearTextSelection();
        if (s != null) s.Changed += OnSessionChanged;
        Rebuild(false);
    }

    /// <summary>
    /// Page-list changes need new PageViews and keep the scroll position; annotation and selection
    /// changes only redraw overlays on the existing views; other kinds are ignored.
    /// </summary>
    private void OnSessionChanged(ChangeKind k)
    {
        if (k == ChangeKind.Pages) Rebuild(true);
        else if (k == ChangeKind.Annots || k == ChangeKind.Selection) RefreshAnnots();
    }

    /// <summary>
    /// Throws away all page panels and recreates one PageView per session page at the current scale
    /// K, laid out according to Layout. The offset and current page are read before clearing
    /// because afterwards CurrentPage would report 0.
    /// </summary>
    public void Rebuild(bool keepScroll)
    {
        double offset = VerticalOffset;
        int page = CurrentPage;
        _stack.Children.Clear();
        _views.Clear();
        ClearTextSelection();

        if (_s == null) return;
        // A new spread row starts when there is none yet or the last one already holds two pages,
        // so pages 1–2, 3–4 and so on share rows and an odd last page sits alone.
        StackPanel? row = null; // current two-page spread row
        foreach (var e in _s.Pages)
        {
            var v = new PageView(e, _s.Geometry(e));
            v.SetScale(K);
            v.MouseLeftButtonDown += OnPageDown;
            v.MouseMove += OnPageMove;
            v.MouseLeftButtonUp += OnPageUp;
            v.MouseRightButtonUp += OnPageRightClick;
            _views.Add(v);
            if (Layout == PageLayout.Two)
            {
                // Pair the pages into side-by-side spreads. The leftmost page gets a gap
                // on its right so the two are clearly not one document; both are top-aligned.
                if (row == null || row.Children.Count == 2)
                {
                    row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
                    _stack.Children.Add(row);
                }
                v.VerticalAlignment = VerticalAlignment.Top;
                // Only the first page of a row gets the right-hand gap; its existing bottom margin
                // is kept so vertical spacing matches the continuous layout.
                if (row.Children.Count == 0)
                    v.Margin = new Thickness(0, 0, TwoPageGap, v.Margin.Bottom);
                row.Children.Add(v);
            }
            else _stack.Children.Add(v);
        }
        // Single layout keeps the same stack but collapses every page except the clamped current
        // one; a remembered index 7 in a document now 5 pages long shows index 4, the last page.
        if (Layout == PageLayout.Single)
        {
            _singleIndex = Math.Clamp(page, 0, Math.Max(0, _views.Count - 1));
            for (int i = 0; i < _views.Count; i++)
                _views[i].Visibility = i == _singleIndex ? Visibility.Visible : Visibility.Collapsed;
        }
        UpdateCursor();
        // Re-lay out first so "fit page/width" uses the current viewport size.
        if (ZoomMode != ZoomMode.Custom) ApplyZoomMode();
        // Forces measurement now so ScrollableHeight and page positions reflect the new panels
        // before any scroll offset is set.
        UpdateLayout();
        if (Layout == PageLayout.Single)
            // The scroll extent is synced asynchronously, so scrolling to a vertical
            // offset right after a switch gets clamped to the old (huge) extent and
            // lands blank-page-one. One page always fits the viewport — start at the top.
            ScrollToVerticalOffset(keepScroll ? Math.Min(offset, ScrollableHeight) : 0);
        else if (keepScroll) ScrollToVerticalOffset(Math.Min(offset, ScrollableHeight));
        else ScrollToVerticalOffset(0);
        // When pages were removed and the old current index no longer exists, the view jumps to
        // the last page.
        if (page >= _views.Count) ScrollToPage(_views.Count - 1);
        // Overlays are drawn right away; bitmaps come later from the scheduled render pass, so
        // freshly built pages start without an image.
        RefreshAnnots();
        ScheduleRender();
    }

    public int PageCount => _views.Count;
    public PageLayout Layout { get; private set; } = PageLayout.Continuous;
    /// <summary>Switch between continuous scrolling and single-page view.</summary>
    public void SetLayout(PageLayout layout)
    {
        // Nothing happens when the layout is unchanged; otherwise the page captured here is
        // scrolled back into view after Rebuild, which itself starts at the top.
        if (layout == Layout) return;
        int page = CurrentPage;
        Layout = layout;
        Rebuild(false);
        if (ZoomMode != ZoomMode.Custom) ApplyZoomMode();
        ScrollToPage(page);
    }

    /// <summary>
    /// Zeroing RenderedK makes every near page differ from K, so the render loop redraws them even
    /// though the scale has not changed.
    /// </summary>
    public void Rerender()
    {
        foreach (var v in _views) v.RenderedK = 0;
        ScheduleRender();
    }

    private bool IsShown(PageView v) => v.Visibility == Visibility.Visible;

    /// <summary>
    /// TranslatePoint gives the position inside _stack; adding the stack's top margin turns it into
    /// the scroll-content coordinate that VerticalOffset uses.
    /// </summary>
    private double TopOf(PageView v) =>
        v.TranslatePoint(new Point(0, 0), _stack).Y + _stack.Margin.Top;
    private double LeftOf(PageView v) =>
        v.TranslatePoint(new Point(0, 0), _stack).X + _stack.Margin.Left;

    /// <summary>
    /// Clamps the zoom to 10 %–800 %, rescales every page and then scrolls so the content point
    /// under the anchor (the viewport centre by default) stays under it. Content coordinates scale
    /// by r = new / old, so the new offset is the old content position × r minus the anchor's
    /// viewport position: offset 100, anchor x 200, zoom 1→2 moves content x 300 to 600, giving
    /// offset 400.
    /// </summary>
    public void SetZoom(double zoom, Point? anchor = null, bool custom = true)
    {
        zoom = Math.Clamp(zoom, 0.1, 8.0);
        // Only direct zoom requests switch to Custom; ApplyZoomMode passes custom = false so
        // fit-page and fit-width stay active across later resizes.
        if (custom) ZoomMode = ZoomMode.Custom;
        double old = Zoom;
        var a = anchor ?? new Point(ViewportWidth / 2, ViewportHeight / 2);
        double cx = HorizontalOffset + a.X, cy = VerticalOffset + a.Y;
        Zoom = zoom;
        foreach (var v in _views) v.SetScale(K);
        // Layout must update before scrolling, otherwise the new offset would be clamped to the
        // old extent.
        UpdateLayout();
        double r = zoom / old;
        // Skips re-scrolling when the zoom did not change, e.g. when the clamp held a zoom-in at
        // 8.0.
        if (Math.Abs(r - 1.0) > 1e-6)
        {
            ScrollToHorizontalOffset(cx * r - a.X);
            ScrollToVerticalOffset(cy * r - a.Y);
        }
        RefreshAnnots();
        ScheduleRender();
        ZoomChanged?.Invoke();
    }

    /// <summary>Multiply the zoom by a factor, snapping to readable levels.</summary>
    public void ZoomStep(bool zoomIn)
    {
        // Moves to the next listed level strictly above or below the current zoom, with a 0.001
        // tolerance so a zoom already on a level leaves it: from 1.0 zoom-in gives 1.1; from 0.25
        // zoom-out finds nothing lower and falls back to 0.25, and from 8 zoom-in stays at 8.0.
        double[] steps = { .25, .33, .5, .67, .75, .8, .9, 1, 1.1, 1.25, 1.5, 1.75, 2, 2.5, 3, 4, 5, 6, 8 };
        double next = zoomIn
            ? steps.FirstOrDefault(x => x > Zoom + 1e-3, 8.0)
            : Enumerable.Reverse(steps).FirstOrDefault(x => x < Zoom - 1e-3, 0.25);
        SetZoom(next);
    }

    public void SetZoomMode(ZoomMode mode)
    {
        ZoomMode = mode;
        ApplyZoomMode();
    }

    /// <summary>
    /// Computes the fit-page or fit-width zoom from the viewer size and applies it without leaving
    /// the mode. It does nothing while there are no pages or the control is narrower than 50 dip.
    /// </summary>
    private void ApplyZoomMode()
    {
        if (_views.Count == 0 || ActualWidth < 50) return;
        // Available space removes the stack margins (24 + 24 horizontally, 20 + 20 vertically) and
        // the vertical scrollbar's width, so the fitted width leaves room for that scrollbar.
        double availW = ActualWidth - 48 - SystemParameters.VerticalScrollBarWidth;
        double availH = ActualHeight - 40;
        int page = CurrentPage;
        double z;
        // A spread counts as two page widths plus the gap between them, but only when there are at
        // least two pages.
        int span = PageCount >= 2 && Layout == PageLayout.Two ? 2 : 1;
        double rowW = span == 2 ? TwoPageGap : 0;
        if (ZoomMode == ZoomMode.FitPage)
        {
            // Fit page uses the current page's size and takes the smaller of the width and height
            // ratios; a 595 × 842 pt page in 935 × 700 dip gives min(935 / 793, 700 / 1123) ≈
            // 0.62.
            var g = _views[Math.Clamp(page, 0, _views.Count - 1)].Geometry;
            z = Math.Min((availW - rowW) / (g.Width * span * PtToDip), availH / (g.Height * PtToDip));
        }
        else
        {
            // Fit width uses the widest page so none overflows, e.g. 935 dip over a 595 pt page
            // gives ≈ 1.18, and the result is capped at 3.
            var maxW = _views.Max(v => v.Geometry.Width);
            z = Math.Min((availW - rowW) / (maxW * span * PtToDip), 3.0); // fit width, cap at 300 %
        }
        SetZoom(z, null, false);
        // Fit page realigns the current page, whose top moved when every page changed size.
        if (ZoomMode == ZoomMode.FitPage) ScrollToPage(page);
    }

    /// <summary>
    /// Without Ctrl in single-page layout the wheel scrolls the one visible page and turns pages
    /// only at its ends; with Ctrl it zooms around the pointer; otherwise the ScrollViewer scrolls
    /// normally.
    /// </summary>
    private void OnWheel(object sender, MouseWheelEventArgs e)
    {
        if (_s != null && Layout == PageLayout.Single && (Keyboard.Modifiers & ModifierKeys.Control) == 0)
        {
            // Wheel drives page turning once a page's extent is fully scrolled through:
            // scrolling down at the bottom advances; scrolling up at the top goes back.
            if (e.Delta < 0 && VerticalOffset >= ScrollableHeight - 0.5 && _singleIndex < _views.Count - 1)
            {
                ScrollToPage(_singleIndex + 1);
                e.Handled = true;
            }
            else if (e.Delta > 0 && VerticalOffset <= 0.5 && _singleIndex > 0)
            {
                ScrollToPage(_singleIndex - 1);
                // Going back lands on the bottom of the previous page so upward scrolling
                // continues through it; ScrollToPage has just reset the offset to 0, hence the
                // second scroll.
                ScrollToVerticalOffset(ScrollableHeight);
                e.Handled = true;
            }
            // Without a page turn the event stays unhandled, so the ScrollViewer still scrolls
            // within the visible page.
            return;
        }
        if ((Keyboard.Modifiers & ModifierKeys.Control) == 0 || _s == null) return;
        e.Handled = true;
        var pos = e.GetPosition(this);
        // Each wheel notch scales the zoom exponentially: a delta of 120 multiplies it by e^0.144
        // ≈ 1.155 and -120 divides by the same factor, so one notch in and one out return to the
        // start.
        SetZoom(Zoom * Math.Exp(e.Delta * 0.0012), pos);
    }

    private double PageTop(int i) => TopOf(_views[i]);

    /// <summary>Index of the page at the top of the viewport.</summary>
    public int CurrentPage
    {
        get
        {
            if (_views.Count == 0) return 0;
            if (Layout == PageLayout.Single) return Math.Clamp(_singleIndex, 0, _views.Count - 1);
            // The probe line sits 35 % down the viewport; the first page whose bottom edge plus
            // bottom margin lies below it is current. With offset 0 and a 1000 dip viewport the
            // probe is at 350, so page 0 stays current until its bottom scrolls above that line.
            double y = VerticalOffset + ViewportHeight * 0.35;
            for (int i = 0; i < _views.Count; i++)
            {
                var v = _views[i];
                if (TopOf(v) + v.Height + v.Margin.Bottom > y) return i;
            }
            // Beyond the last page's bottom, for instance a short document scrolled to its end,
            // the last page counts as current.
            return _views.Count - 1;
        }
    }

    /// <summary>Next (1) or previous (−1) page; two-page layout turns a spread at a time, as
    /// CurrentPage is the left page of its row.</summary>
    public void StepPage(int direction) => ScrollToPage(CurrentPage + direction * (Layout == PageLayout.Two ? 2 : 1));

    /// <summary>
    /// Clamping lets callers pass out-of-range indices, such as StepPage at either end of the
    /// document.
    /// </summary>
    public void ScrollToPage(int i)
    {
        if (_views.Count == 0) return;
        i = Math.Clamp(i, 0, _views.Count - 1);
        if (Layout == PageLayout.Single)
        {
            if (i != _singleIndex)
            {
                // The guard handles an index left over from before the page list shrank, hiding
                // page 0 instead of indexing past the end.
                _views[_singleIndex < _views.Count ? _singleIndex : 0].Visibility = Visibility.Collapsed;
                _singleIndex = i;
                _views[i].Visibility = Visibility.Visible;
                UpdateLayout();
                ScheduleRender();
            }
            ScrollToVerticalOffset(0);
            // Single layout reports the page here because switching visibility need not change the
            // scroll offset, so OnScrolled may not run.
            if (_lastPage != i) { _lastPage = i; PageChanged?.Invoke(i); }
            return;
        }
        // Continuous and two-page layouts put the page's top 12 dip below the viewport edge.
        ScrollToVerticalOffset(PageTop(i) - 12);
    }

    /// <summary>Scroll so a PDF-space rect is visible (search results, annots).</summary>
    public void ScrollToRect(string pageId, PdfStudio.Core.PdfRect r)
    {
        // Leaves silently when the page is not in this view; in single layout it switches to that
        // page first so the rectangle is on the visible page.
        int i = _views.FindIndex(v => v.Entry.Id == pageId);
        if (i < 0) return;
        if (Layout == PageLayout.Single && i != _singleIndex) ScrollToPage(i);
        var vr = _views[i].ToViewRect(r);
        // Puts the rectangle's top 30 % down the viewport rather than at the edge, leaving context
        // above it.
        ScrollToVerticalOffset(PageTop(i) + vr.Top - ViewportHeight * 0.3);
        double x = LeftOf(_views[i]) + vr.Left;
        // Horizontal scrolling happens only when the rectangle's left edge is left of the viewport
        // or within 40 dip of its right edge.
        if (x - HorizontalOffset > ViewportWidth - 40 || x < HorizontalOffset)
            ScrollToHorizontalOffset(x - ViewportWidth * 0.3);
    }

    private void OnScrolled()
    {
        ScheduleRender();
        int c = CurrentPage;
        if (c != _lastPage) { _lastPage = c; PageChanged?.Invoke(c); }
    }

    /// <summary>
    /// Collapses bursts of requests (every scroll tick calls ScheduleRender) into one dispatcher
    /// callback until that callback runs.
    /// </summary>
    private bool _renderScheduled;
    /// <summary>
    /// Keeps a second render loop from starting while one is awaiting a page; the running loop
    /// rescans each turn, so it picks up what the skipped call wanted.
    /// </summary>
    private bool _rendering;

    private void ScheduleRender()
    {
        if (_renderScheduled) return;
        _renderScheduled = true;
        // Background priority runs the pass after queued input and layout work, so offsets and
        // page positions are current when it starts.
        Dispatcher.BeginInvoke(DispatcherPriority.Background, () => { _renderScheduled = false; RenderVisibleAsync(); });
    }

    /// <summary>
    /// Render the visible pages in PRIORITY order — the page nearest the viewport
    /// centre first, then outwards — so the page you're looking at is sharp immediately
    /// rather than waiting behind any buffered pages. Loops while the scroll position
    /// changed underneath it, so a still-running render never strands the page the
    /// user has just scrolled to.
    /// </summary>
    private async Task RenderVisibleAsync()
    {
        if (_rendering || _s == null) return;
        _rendering = true;
        try
        {
            // The loop re-reads _s each turn: it ends when the session is closed and carries on
            // with the new session when it was replaced.
            while (_s is { } s)
            {
                // The near band reaches 0.6 viewport heights above and 0.6 below the viewport, so
                // pages just off-screen are ready before they scroll in.
                double top = VerticalOffset - ViewportHeight * 0.6;
                double bottom = VerticalOffset + ViewportHeight * 1.6;
                double centre = VerticalOffset + ViewportHeight / 2;
                var work = new List<(PageView v, double dist)>();
                foreach (var v in _views)
                {
                    if (!IsShown(v)) continue;
                    double t = TopOf(v), h = v.Height;
                    bool near = t + h >= top && t <= bottom;
                    // A near page needs work when its bitmap was made for another scale; the
                    // distance from its middle to the viewport centre orders the work.
                    if (near && Math.Abs(v.RenderedK - K) > 1e-6)
                        work.Add((v, Math.Abs(t + h / 2 - centre)));
                    else if (!near && _views.Count > 30 && v.Image.Source != null && Math.Abs(t - VerticalOffset) > ViewportHeight * 6)
                    {   // Memory: drop bitmaps of pages far from the viewport in long docs.
                        v.Image.Source = null; v.RenderedK = 0;
                    }
                }
                // The loop ends only when a full scan finds no near page with a stale scale.
                if (work.Count == 0) break;

                // Only the closest page is rendered per turn; the next turn rescans, so a scroll
                // during the await changes which page comes next.
                var view = work.OrderBy(c => c.dist).First().v;
                // Pixel size includes the monitor's DPI scale: at 150 % scaling a 595 pt page at K
                // ≈ 1.333 becomes round(595 × 1.333 × 1.5) = 1190 pixels wide.
                var dpi = VisualTreeHelper.GetDpi(this).DpiScaleX;
                // Records the scale this bitmap is for; if the zoom changes during the await,
                // RenderedK gets k0, still differs from K, and a later turn renders the page
                // again.
                double k0 = K;
                int pw = (int)Math.Max(1, Math.Round(view.Geometry.Width * k0 * dpi));
                int ph = (int)Math.Max(1, Math.Round(view.Geometry.Height * k0 * dpi));
                double area = (double)pw * ph;
                // Caps a bitmap at 16 million pixels keeping its aspect: 5000 × 4000 = 20 M scales
                // each side by √0.8 ≈ 0.894 to 4472 × 3577.
                if (area > 16_000_000) { double sc = Math.Sqrt(16_000_000 / area); pw = (int)(pw * sc); ph = (int)(ph * sc); }
                var entry = view.Entry;
                byte[]? bytes = null;
                try
                {
                    // Rendering runs on the thread pool so the UI stays responsive; the lambda
                    // uses the captured session s, entry and sizes rather than fields.
                    bytes = await Task.Run(() => s.RenderPage(entry, pw, ph, false));
                }
                catch { /* render errors leave the page empty */ }

                // The session may have been replaced while rendering (switching or
                // closing a tab) — the bitmap is for an object that no longer exists.
                if (_s != s) continue;
                // A Rebuild during the await can drop this view, in which case the bitmap is
                // discarded.
                if (_views.Contains(view))
                {
                    // The renderer always returns white pages; follow the chrome's mode.
                    if (bytes != null && Options.DarkPages) Invert(bytes);
                    if (bytes != null)
                        view.Image.Source = Ui.ToBitmap(bytes, pw, ph, 96 * dpi);
                    // RenderedK is set even when rendering failed and bytes is null, so the page
                    // is not tried again at the same scale.
                    view.RenderedK = k0;
                    bytes = null;
                }
                // Loop: scroll position may have changed while this page rendered, and
                // a page that scrolled off the viewport must not keep being decoded.
            }
        }
        finally { _rendering = false; }
    }

    /// <summary>
    /// Make a BGRA bitmap readable on the dark page surface: invert luminance while
    /// keeping hue (the standard "night reading" technique). Text and light areas
    /// become bright, coloured content keeps its categorical palette.
    /// </summary>
    private static void Invert(byte[] bgra)
    {
        // Per pixel each colour channel becomes 255 − (max + min) + itself; max + min is twice the
        // HSL lightness, so lightness flips while the differences between channels that carry hue
        // stay. White (255, 255, 255) becomes black, black becomes white, and pure red (b 0, g 0,
        // r 255, sum 255) stays red. The alpha byte at p + 3 is left alone.
        for (int p = 0; p < bgra.Length; p += 4)
        {
            int b = bgra[p], g = bgra[p + 1], r = bgra[p + 2];
            int sum = Math.Max(r, Math.Max(g, b)) + Math.Min(r, Math.Min(g, b));
            bgra[p] = (byte)Math.Clamp(255 - sum + b, 0, 255);
            bgra[p + 1] = (byte)Math.Clamp(255 - sum + g, 0, 255);
            bgra[p + 2] = (byte)Math.Clamp(255 - sum + r, 0, 255);
        }
    }

    /// <summary>
    /// Switches the active tool and drops what belonged to the old one: popups, text selection and,
    /// unless the new tool is Select, the selected annotation. Field widgets are redrawn on every
    /// page because they exist only under Select and Hand.
    /// </summary>
    public void SetTool(Tool tool)
    {
        Tool = tool;
        ClosePopups();
        ClearTextSelection();
        if (_s != null && tool != Tool.Select && _s.SelectedAnnotId != null)
        {
            _s.SelectedAnnotId = null;
            RefreshAnnots();
            AnnotSelectionChanged?.Invoke();
        }
        UpdateCursor();
        foreach (var v in _views)
            if (_s != null) DrawFields(v, _s);
        ToolChanged?.Invoke();
    }

    public void SetTempHand(bool on)
    {
        if (_tempHand == on) return;
        _tempHand = on;
        UpdateCursor();
    }

    /// <summary>
    /// Gestures and the cursor read this rather than Tool, so a temporary hand pans without losing
    /// the chosen tool.
    /// </summary>
    private Tool EffectiveTool => _tempHand ? Tool.Hand : Tool;

    private void UpdateCursor()
    {
        var t = EffectiveTool;
        // Drawing tools without a cursor of their own fall through to the cross; stamp and
        // signature placement share the hand cursor with panning.
        var c = t switch
        {
            Tool.Hand => Cursors.Hand,
            Tool.Select => Cursors.Arrow,
            Tool.Note => Cursors.Pen,
            Tool.FreeText => Cursors.IBeam,
            Tool.Stamp or Tool.Signature => Cursors.Hand,
            _ => Cursors.Cross,
        };
        foreach (var v in _views) v.Cursor = c;
    }

    /// <summary>
    /// Redraws every page's overlays and then moves the popover to its annotation's new position,
    /// which follows zoom and geometry changes.
    /// </summary>
    public void RefreshAnnots()
    {
        foreach (var v in _views) DrawPage(v);
        PositionPopover();
    }

    // ---- Overlay drawing ---------------------------------------------------

    private void DrawPage(PageView v)
    {
        // Both overlay layers are cleared first so each call is a full redraw; with no session the
        // page stays bare.
        var s = _s;
        v.AnnotLayer.Children.Clear();
        v.SelectionLayer.Children.Clear();
        if (s == null) return;

        // Search hits.
        for (int i = 0; i < _hits.Count; i++)
        {
            // Hits are kept for the whole document; only those on this page are drawn, the active
            // one stronger and outlined.
            if (_hits[i].PageId != v.Entry.Id) continue;
            foreach (var r in _hits[i].Rects)
            {
                var vr = v.ToViewRect(r);
                var box = new Rectangle { Width = vr.Width, Height = vr.Height, Fill = new SolidColorBrush(i == _activeHit
                    ? Color.FromArgb(140, 255, 120, 0) : Color.FromArgb(80, 255, 166, 0)) };
                if (i == _activeHit) box.Stroke = new SolidColorBrush(Color.FromRgb(232, 89, 12));
                Canvas.SetLeft(box, vr.Left); Canvas.SetTop(box, vr.Top);
                v.SelectionLayer.Children.Add(box);
            }
        }

        // Text selection.
        if (_selPage == v && _selA >= 0 && _selB > _selA)
        {
            // Selection rectangles come from the page's text for the selected range and turn red
            // while the text-redaction tool is active.
            var chars = s.Text(v.Entry);
            foreach (var r in chars.RectsForRange(_selA, _selB, 0.3))
            {
                var vr = v.ToViewRect(r);
                var box = new Rectangle { Width = vr.Width, Height = vr.Height,
                    Fill = new SolidColorBrush(Tool == Tool.RedactText
                        ? Color.FromArgb(90, 217, 45, 32) : Color.FromArgb(70, 37, 99, 235)) };
                Canvas.SetLeft(box, vr.Left); Canvas.SetTop(box, vr.Top);
                v.SelectionLayer.Children.Add(box);
            }
        }

        // Annotations are added in the session's order, so later ones are drawn above earlier
        // ones, which is why HitAnnot walks the same list backwards.
        foreach (var a in s.AnnotsForPage(v.Entry.Id))
        {
            foreach (var vis in AnnotVisuals(v, a)) v.AnnotLayer.Children.Add(vis);
            if (a.Id == s.SelectedAnnotId) DrawSelectionFrame(v, a);
        }
        // Decorations go into the annotation layer after the annotations; form fields come last on
        // their own layer.
        DrawDecorations(v, s);
        DrawFields(v, s);
    }

    /// <summary>Interactive widgets for form fields — shown while the cursor / selection
    /// tool is active (fields are normal controls, not baked page layers).</summary>
    private bool FieldsActive => Tool is Tool.Select or Tool.Hand;

    /// <summary>
    /// A nearly opaque light tint that marks fillable fields over the page image.
    /// </summary>
    private static readonly System.Windows.Media.Brush FieldBrush =
        new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(235, 232, 240, 254));

    private void DrawFields(PageView v, DocumentSession s)
    {
        // A field's TextBox being typed in would be destroyed by the rebuild below, losing its
        // caret and text, so the layer is left alone while it holds keyboard focus.
        if (v.FieldLayer.IsKeyboardFocusWithin) return; // never rebuild under your text cursor
        v.FieldLayer.Children.Clear();
        // Widgets appear only under Select or Hand, in writable sessions, and on pages from the
        // session's primary source, matched by the widget's PageIndex against the entry's Index.
        if (!FieldsActive || s.ReadOnly || v.Entry.Src != s.Primary) return;
        foreach (var f in s.Fields) foreach (var wgt in f.Widgets)
        {
            if (wgt.PageIndex != v.Entry.Index) continue;
            var r = v.ToViewRect(wgt.Rect);
            // Widgets that map to less than 2 dip on either side are skipped.
            if (r.Width < 2 || r.Height < 2) continue;
            FrameworkElement? ctl = null;
            string val = s.FieldValue(f), name = f.Name;
            // The field's own font size when set, otherwise 62 % of its height (taken as at least
            // 8 pt) capped at 12 pt, then scaled and kept at 6 or more; a 20 pt tall field without
            // a size gets min(12.4, 12) = 12 pt.
            double ff = Math.Max(6, (f.FontSize > 0 ? f.FontSize
                : Math.Min(Math.Max(wgt.Rect.Height, 8) * 0.62, 12)) * v.K);
            switch (f.Kind)
            {
                case FieldKind.Text:
                    // Multiline fields cap the font at 10 pt scaled, align to the top, accept
                    // Return and wrap; single-line fields are vertically centred.
                    var tb = new TextBox { Text = val, Background = FieldBrush, BorderThickness = new Thickness(0),
                        FontFamily = new FontFamily("Arial"), FontSize = f.Multiline ? Math.Min(ff, 10 * v.K) : ff,
                        Padding = new Thickness(1), VerticalContentAlignment = f.Multiline ? VerticalAlignment.Top : VerticalAlignment.Center,
                        AcceptsReturn = f.Multiline, TextWrapping = f.Multiline ? TextWrapping.Wrap : TextWrapping.NoWrap,
                        IsReadOnly = f.ReadOnly, ToolTip = name, Height = double.NaN, MinHeight = 0 };
                    if (f.MaxLength > 0) tb.MaxLength = f.MaxLength;
                    // The value is written to the session when focus leaves the box; Enter does
                    // the same for single-line fields and Escape reverts to the stored value, both
                    // handing focus back to the viewer.
                    tb.LostKeyboardFocus += (_, _) => s.SetFieldValue(name, tb.Text);
                    tb.PreviewKeyDown += (_, e) =>
                    {
                        if (e.Key == Key.Enter && !f.Multiline) { s.SetFieldValue(name, tb.Text); Keyboard.ClearFocus(); Focus(); e.Handled = true; }
                        else if (e.Key == Key.Escape) { tb.Text = s.FieldValue(f); Focus(); e.Handled = true; }
                    };
                    ctl = tb;
                    break;
                case FieldKind.CheckBox:
                case FieldKind.Radio:
                    // Designer checkboxes ship with a tiny appearance stream (a ✕) whose
                    // shape rarely fills the field: always draw our own bold, centred tick
                    // instead, and let that drawing carry the state colour.
                    var radio = f.Kind == FieldKind.Radio;
                    var on = wgt.OnValue ?? "Yes";
                    // A checkbox counts as on for any value other than empty or Off; a radio is on
                    // only when the value equals this widget's on value, which defaults to Yes.
                    bool isOn = radio ? val == on : !(val is "" or "Off");
                    var mark = new TextBlock { Text = isOn ? (radio ? "●" : "✓") : "",
                        FontSize = Math.Max(6, Math.Min(r.Width, r.Height) * 0.85), FontWeight = FontWeights.Bold,
                        HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                        Foreground = Brushes.Black };
                    var box = new Border { Background = FieldBrush, CornerRadius = new CornerRadius(radio ? Math.Min(r.Width, r.Height) / 2 : 2), Child = mark,
                        Cursor = f.ReadOnly ? null : Cursors.Hand, ToolTip = radio ? name + ": " + on : name };
                    if (!f.ReadOnly)
                        box.MouseLeftButtonDown += (_, e) =>
                        {
                            // Clicking a radio always sets its on value; clicking a checkbox
                            // switches between Off and its on value, using the isOn captured when
                            // the widget was drawn.
                            s.SetFieldValue(name, radio ? on : (isOn ? "Off" : on));
                            e.Handled = true;
                        };
                    ctl = box;
                    break;
                case FieldKind.Choice:
                    // The combo box is editable only when it is not flagged Combo and has no
                    // options; a current value missing from the options shows no selection.
                    var cb = new ComboBox { IsEditable = !f.Combo && f.Options.Count == 0, FontSize = Math.Min(ff, 13),
                        Background = FieldBrush, BorderThickness = new Thickness(0), ToolTip = name, IsEnabled = !f.ReadOnly,
                        Height = double.NaN, MinHeight = 0, Padding = new Thickness(2, 0, 2, 0) };
                    foreach (var o in f.Options) cb.Items.Add(o);
                    cb.SelectedItem = f.Options.Contains(val) ? val : null;
                    // Only a selected string item is written back to the field.
                    cb.SelectionChanged += (_, _) => { if (cb.SelectedItem is string sv) s.SetFieldValue(name, sv); };
                    ctl = cb;
                    break;
            }
            if (ctl == null) continue;
            // Each control is sized and placed to the widget's view rectangle on the page's field
            // canvas.
            ctl.Width = r.Width; ctl.Height = r.Height;
            Canvas.SetLeft(ctl, r.Left); Canvas.SetTop(ctl, r.Top);
            v.FieldLayer.Children.Add(ctl);
        }
    }

    /// <summary>
    /// Yields the WPF elements that stand for one annotation in page view coordinates; depending on
    /// the type it yields one element per quad or ink path, an arrow head plus its shaft, or
    /// nothing when the data is missing.
    /// </summary>
    private IEnumerable<UIElement> AnnotVisuals(PageView v, Annot a)
    {
        // Tooltip text is the contents, prefixed by the author when known; empty contents give no
        // tooltip.
        string? tip = string.IsNullOrEmpty(a.Contents) ? null : (a.Author != null ? a.Author + ": " : "") + a.Contents;
        switch (a.Type)
        {
            case AnnotType.Highlight:
                foreach (var q in a.Quads)
                {
                    // Highlight fill opacity is 42 % of the annotation's opacity, so page text
                    // stays readable beneath it.
                    var poly = new Polygon { Points = v.QuadPoints(q), Fill = Ui.Brush(a.Color, 0.42 * a.Opacity) };
                    yield return poly;
                }
                break;
            case AnnotType.Underline:
            case AnnotType.StrikeOut:
                foreach (var q in a.Quads)
                {
                    var p = q.P; // TL, TR, BL, BR
                    // Following the point order above, A is top-left, B bottom-left and C
                    // bottom-right; A − B runs up the quad's side and its length is taken as the
                    // text height.
                    var A = v.ToView(p[0], p[1]); var B = v.ToView(p[4], p[5]); var C = v.ToView(p[6], p[7]);
                    var u = A - B; double len = u.Length;
                    // A zero-height quad falls back to a straight-up direction.
                    var n = len > 0 ? (A - B) / len : new Vector(0, -1);
                    // The line is the bottom edge shifted upward by a share of that height, 8 %
                    // for an underline and 42 % for a strike-out: a 20 dip quad gives 1.6 or 8.4
                    // dip, with a stroke of max(1, 20 × 0.07) = 1.4 dip.
                    double off = a.Type == AnnotType.Underline ? 0.08 : 0.42;
                    var d = n * len * off;
                    var line = new Line { X1 = B.X + d.X, Y1 = B.Y + d.Y, X2 = C.X + d.X, Y2 = C.Y + d.Y,
                        Stroke = Ui.Brush(a.Color, a.Opacity), StrokeThickness = Math.Max(1, len * 0.07) };
                    yield return line;
                }
                break;
            case AnnotType.Redact:
                // A solid fill with the label in matching text — the screen preview
                // looks like the finished redaction.
                var fill = a.Fill ?? Rgb.Black;
                foreach (var q in a.Quads)
                {
                    // With RedactPreview on, the quad is filled solid with the chosen fill (black
                    // when none is set); otherwise a faint red tint with a thicker dashed border
                    // only marks it.
                    var poly = new Polygon { Points = v.QuadPoints(q), Fill =
                        Options.RedactPreview
                            ? Ui.Brush(fill, 1)
                            : new SolidColorBrush(Color.FromArgb(36, 217, 45, 32)),
                        Stroke = Ui.Res("Danger"), StrokeThickness = Options.RedactPreview ? 1 : 1.5,
                        StrokeDashArray = new DoubleCollection { 4, 2 } };
                    yield return poly;
                }
                // The preview marks what WILL happen — fill it with the label; the
                // text underneath is just as gone from the real output.
                if (Options.RedactPreview && !string.IsNullOrWhiteSpace(a.OverlayText) && a.Quads.Count > 0)
                {
                    // The label goes into the quad with the largest area.
                    var r = a.Quads.Select(q => v.ToViewRect(q.Bounds)).OrderByDescending(x => x.Width * x.Height).First();
                    var textColor = Redaction.TextColorFor(fill);
                    // Font size is 62 % of the box height but at most 14 pt scaled and at least 4;
                    // the top padding centres one line, counting a line as 1.15 × the font size.
                    var lbl = new TextBlock { Text = a.OverlayText, Foreground = Ui.Brush(textColor),
                        FontFamily = new System.Windows.Media.FontFamily("Arial"),
                        FontSize = Math.Max(4, Math.Min(r.Height * 0.62, 14 * v.K)), TextAlignment = TextAlignment.Center,
                        TextTrimming = TextTrimming.CharacterEllipsis, Width = r.Width, Height = r.Height,
                        Padding = new Thickness(0, Math.Max(0, (r.Height - Math.Min(r.Height * 0.62, 14 * v.K) * 1.15) / 2), 0, 0) };
                    Canvas.SetLeft(lbl, r.Left); Canvas.SetTop(lbl, r.Top);
                    yield return lbl;
                }
                break;
            case AnnotType.Ink:
                foreach (var path in a.Paths)
                {
                    var poly = new Polyline { Stroke = Ui.Brush(a.Color, a.Opacity),
                        StrokeThickness = Math.Max(0.5, a.Width * v.K), StrokeLineJoin = PenLineJoin.Round,
                        StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round };
                    // Paths are flat x, y pairs in PDF space; a trailing unpaired value is
                    // ignored.
                    for (int i = 0; i + 1 < path.Length; i += 2)
                        poly.Points.Add(v.ToView(path[i], path[i + 1]));
                    // A single-point stroke gets a second point 0.1 dip away so its round caps
                    // draw a dot.
                    if (poly.Points.Count == 1) poly.Points.Add(poly.Points[0] + new Vector(0.1, 0));
                    yield return poly;
                }
                break;
            case AnnotType.Ellipse:
                var er = v.ToViewRect(a.Rect);
                // A width of 0 gives no outline; outline and fill share the annotation's opacity.
                var el = new Ellipse { Width = er.Width, Height = er.Height,
                    Stroke = a.Width > 0 ? Ui.Brush(a.Color, a.Opacity) : null,
                    StrokeThickness = Math.Max(0.5, a.Width * v.K),
                    Fill = a.Fill is { } fe ? Ui.Brush(fe, a.Opacity) : null };
                if (tip != null) el.ToolTip = tip;
                Canvas.SetLeft(el, er.Left); Canvas.SetTop(el, er.Top);
                yield return el;
                break;
            case AnnotType.Line:
                // Lines need a first path with at least four numbers, start x, y and end x, y;
                // anything shorter draws nothing.
                if (a.Paths.Count > 0 && a.Paths[0].Length >= 4)
                {
                    var p0 = a.Paths[0];
                    var brush = Ui.Brush(a.Color, a.Opacity);
                    var p1 = v.ToView(p0[0], p0[1]);
                    var p2 = v.ToView(p0[2], p0[3]);
                    if (a.Arrow)
                    {
                        // Head in PDF space (so it has the same shape everywhere), drawn
                        // as a filled triangle rather than two squashed pen strokes.
                        var hp = AnnotationWriter.ArrowHead(p0[0], p0[1], p0[2], p0[3], a.Width)
                            .Select(p => v.ToView(p.X, p.Y)).ToArray();
                        // The shaft's end is moved from the stored end point to the midpoint of
                        // the head's second and third points.
                        p2 = new Point((hp[1].X + hp[2].X) / 2, (hp[1].Y + hp[2].Y) / 2);
                        var head = new Polygon();
                        var hpoints = new PointCollection();
                        foreach (var pt in hp) hpoints.Add(pt);
                        head.Points = hpoints;
                        head.Fill = brush;
                        if (tip != null) head.ToolTip = tip;
                        yield return head;
                    }
                    var ln = new Line { X1 = p1.X, Y1 = p1.Y, X2 = p2.X, Y2 = p2.Y, Stroke = brush,
                        StrokeThickness = Math.Max(0.5, a.Width * v.K),
                        StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round };
                    if (tip != null) ln.ToolTip = tip;
                    yield return ln;
                }
                break;
            case AnnotType.Rect:
                var rc = a.Rect;
                // The four corners are mapped one by one through ToView, so the polygon follows
                // whatever mapping the page applies instead of assuming an axis-aligned rectangle.
                var pts = new PointCollection { v.ToView(rc.X1, rc.Y1), v.ToView(rc.X2, rc.Y1), v.ToView(rc.X2, rc.Y2), v.ToView(rc.X1, rc.Y2) };
                var poly2 = new Polygon { Points = pts, Stroke = Ui.Brush(a.Color, a.Opacity),
                    StrokeThickness = Math.Max(0.5, a.Width * v.K),
                    Fill = a.Fill is { } rf ? Ui.Brush(rf, a.Opacity) : null };
                if (tip != null) poly2.ToolTip = tip;
                yield return poly2;
                break;
            case AnnotType.Note:
                // Notes draw a fixed 24 × 24 dip bubble at the top-left of their view rectangle
                // whatever the zoom, the same box AnnotViewRect reports.
                var nr = v.ToViewRect(a.Rect);
                var icon = new Border { Width = 24, Height = 24 };
                icon.Child = new Path
                {
                    // Speech bubble in a 24×24 PDF-ish viewbox.
                    Data = Geometry.Parse("M3,4 a2,2 0 0 1 2,-2 h14 a2,2 0 0 1 2,2 v11 a2,2 0 0 1 -2,2 H9 l-5,4 v-4 H5 a2,2 0 0 1 -2,-2 Z"),
                    Fill = Ui.Brush(a.Color), Stroke = new SolidColorBrush(Color.FromArgb(115, 0, 0, 0)), StrokeThickness = 1.2,
                };
                Canvas.SetLeft(icon, nr.Left); Canvas.SetTop(icon, nr.Top);
                yield return icon;
                break;
            case AnnotType.Signature:
                if (a.Image is { } si)
                {
                    var sr = v.ToViewRect(a.Rect);
                    // selfRot is the page's own display rotation and rel how far the annotation's
                    // rotation differs from it, normalised to 0–359. A signature placed now stores
                    // Rotation = selfRot, so rel is 0; after the page turns a quarter, selfRot is
                    // 90 and rel = ((0 − 90) % 360 + 360) % 360 = 270.
                    int selfRot = (v.Geometry.PageRotation + v.Geometry.ExtraQuarterTurns * 90) % 360;
                    int rel = ((a.Rotation - selfRot) % 360 + 360) % 360;
                    bool swap = rel == 90 || rel == 270;
                    // For quarter and three-quarter turns the image is laid out with swapped sides
                    // and then rotated, so after rotation it fills the view rectangle again.
                    double bw = swap ? sr.Height : sr.Width, bh = swap ? sr.Width : sr.Height;
                    // The cutout over the document: no white card, glass or gold bar —
                    // those (and the handles) show only while the signature is selected
                    // or during signing, exactly as in the burned output.
                    var img = new System.Windows.Controls.Image
                    {
                        Source = SignatureBitmap(si), Width = bw, Height = bh,
                        Stretch = Stretch.Uniform, Opacity = a.Opacity,
                        RenderTransformOrigin = new Point(0.5, 0.5),
                        RenderTransform = new RotateTransform(-rel),
                        ToolTip = tip,
                    };
                    RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);
                    // Centres the unrotated box on the view rectangle; rotating about its centre
                    // keeps it there.
                    Canvas.SetLeft(img, sr.Left + (sr.Width - bw) / 2);
                    Canvas.SetTop(img, sr.Top + (sr.Height - bh) / 2);
                    yield return img;
                }
                break;
            case AnnotType.Stamp:
                var sp = v.ToViewRect(a.Rect);
                // Same rotation handling as signatures: the stamp is sized with swapped sides for
                // 90 and 270 and rotated about its centre.
                int sSelfRot = (v.Geometry.PageRotation + v.Geometry.ExtraQuarterTurns * 90) % 360;
                int sRel = ((a.Rotation - sSelfRot) % 360 + 360) % 360;
                bool sSwap = sRel == 90 || sRel == 270;
                double sw = sSwap ? sp.Height : sp.Width, sh = sSwap ? sp.Width : sp.Height;
                // First line is the headline; the rest sit under it, small and wrapped.
                var lines = (a.OverlayText ?? "").Replace("\r", "").Split('\n');
                var sb = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
                for (int i = 0; i < lines.Length; i++)
                    sb.Children.Add(new TextBlock { Text = lines[i], FontFamily = new System.Windows.Media.FontFamily("Arial"),
                        FontWeight = FontWeights.Bold, FontSize = i == 0 ? 20 : 10,
                        Foreground = Ui.Brush(a.Color, a.Opacity), HorizontalAlignment = HorizontalAlignment.Center });
                // Border thickness is 5 % of the shorter side but at least 1.2 dip; padding is 2.5
                // × that, and the Viewbox scales the text lines to fit what is left.
                double bt = Math.Max(1.2, Math.Min(sw, sh) * 0.05);
                var stamp = new Border { Width = sw, Height = sh,
                    BorderBrush = Ui.Brush(a.Color, a.Opacity), BorderThickness = new Thickness(bt),
                    CornerRadius = new CornerRadius(Math.Min(sw, sh) * 0.12),
                    Padding = new Thickness(bt * 2.5), Child = new Viewbox { Stretch = Stretch.Uniform, Child = sb },
                    RenderTransformOrigin = new Point(0.5, 0.5), RenderTransform = new RotateTransform(-sRel) };
                if (tip != null) stamp.ToolTip = tip;
                Canvas.SetLeft(stamp, sp.Left + (sp.Width - sw) / 2);
                Canvas.SetTop(stamp, sp.Top + (sp.Height - sh) / 2);
                yield return stamp;
                break;
            case AnnotType.FreeText:
                // Text is part of the page content — what you see is what gets saved.
                var tr = v.ToViewRect(a.Rect);
                // A free text created on a page stores that page's rotation, so rel is 0 and the
                // box draws unrotated until the page is turned.
                int ftSelfRot = (v.Geometry.PageRotation + v.Geometry.ExtraQuarterTurns * 90) % 360;
                int ftRel = ((a.Rotation - ftSelfRot) % 360 + 360) % 360;
                bool ftSwap = ftRel == 90 || ftRel == 270;
                double trw = ftSwap ? tr.Height : tr.Width, trh = ftSwap ? tr.Width : tr.Height;
                var tb = new TextBlock
                {
                    Text = a.Contents ?? "",
                    FontFamily = new System.Windows.Media.FontFamily("Arial"),
                    FontSize = Math.Max(1, a.FontSize * v.K),
                    Foreground = Ui.Brush(a.Color, a.Opacity),
                    // Width pins the line breaks to the field; the renderer breaks at the
                    // same width, so wrapping matches.
                    TextWrapping = TextWrapping.Wrap,
                    LineHeight = a.FontSize * v.K * 1.2,
                    LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
                };
                // Padding of 2 pt plus the border width, scaled, and ClipToBounds keep the text
                // inside the saved rectangle.
                var box = new Border { Width = trw, Height = trh, Child = tb,
                    Padding = new Thickness((2 + a.Border) * v.K),
                    Background = a.Fill is { } bgF ? Ui.Brush(bgF) : null,
                    BorderBrush = a.Border > 0 ? Ui.Brush(a.Color) : null,
                    BorderThickness = new Thickness(a.Border * v.K), ClipToBounds = true,
                    RenderTransformOrigin = new Point(0.5, 0.5), RenderTransform = new RotateTransform(-ftRel) };
                Canvas.SetLeft(box, tr.Left + (tr.Width - trw) / 2);
                Canvas.SetTop(box, tr.Top + (tr.Height - trh) / 2);
                yield return box;
                break;
        }
    }

    /// <summary>
    /// Draws the watermark, headers and footers from the session's decoration settings onto the
    /// annotation layer; HitAnnot never finds them because they are not annotations.
    /// </summary>
    private void DrawDecorations(PageView v, DocumentSession s)
    {
        var d = s.Decorations;
        if (d.IsEmpty) return;
        // The local K shadows the K property for the rest of this method.
        double K = v.K, w = v.Geometry.Width, h = v.Geometry.Height;
        if (d.HasWatermark)
        {
            var text = d.WatermarkText.Trim();
            // The watermark runs along the page diagonal; atan2(h, w) is its angle and is applied
            // negated because screen y grows downward.
            double angle = Math.Atan2(h, w);
            double unit = Helvetica.BoldWidth(text, 1);
            // The requested size is reduced so the bold text is at most 75 % of the diagonal: a
            // 595 × 842 pt page has a diagonal of about 1031 pt, so text 5 pt wide at size 1 is
            // capped at 773 / 5 ≈ 155 pt. A zero measured width keeps the requested size.
            double fs = Math.Min(d.WatermarkSize, unit > 0 ? Math.Sqrt(w * w + h * h) * 0.75 / unit : d.WatermarkSize);
            var tb = new TextBlock { Text = text, FontFamily = new System.Windows.Media.FontFamily("Arial"), FontWeight = FontWeights.Bold,
                FontSize = Math.Max(1, fs * K), Foreground = Ui.Brush(d.WatermarkColor, d.WatermarkOpacity) };
            // Measuring with unlimited space fills DesiredSize, used to centre the text on the
            // page before it rotates about its own centre.
            tb.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            tb.RenderTransformOrigin = new Point(0.5, 0.5);
            tb.RenderTransform = new RotateTransform(-angle / Math.PI * 180);
            Canvas.SetLeft(tb, w * K / 2 - tb.DesiredSize.Width / 2);
            Canvas.SetTop(tb, h * K / 2 - tb.DesiredSize.Height / 2);
            v.AnnotLayer.Children.Add(tb);
        }
        // A page's number is its index plus StartNumber and the total is the last such number:
        // StartNumber 5 on 10 pages numbers them 5 to 14.
        int idx = _views.IndexOf(v);
        // Skipping the first page hides its header and footer but keeps it in the count, so the
        // second page still shows StartNumber + 1.
        if (!d.HasHeaderFooter || (d.SkipFirstPage && idx == 0)) return;
        int number = idx + d.StartNumber, total = _views.Count + d.StartNumber - 1;
        void Put(string template, bool top, int align)
        {
            if (string.IsNullOrWhiteSpace(template)) return;
            var tb = new TextBlock { Text = Decorations.Expand(template, number, total, s.Name, DateTime.Now),
                FontFamily = new System.Windows.Media.FontFamily("Arial"), FontSize = Math.Max(1, d.FontSize * K),
                Foreground = new SolidColorBrush(Color.FromRgb(77, 77, 77)) };
            tb.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            // align 0 is left at the margin, 1 centred, and any other value right-aligned at the
            // margin.
            double x = align switch { 0 => d.Margin * K, 1 => (w * K - tb.DesiredSize.Width) / 2, _ => w * K - d.Margin * K - tb.DesiredSize.Width };
            // Headers sit a quarter of the font size above the top margin line and footers a fifth
            // of it below the bottom one.
            double y = top ? d.Margin * K - d.FontSize * K * .25 : h * K - d.Margin * K - tb.DesiredSize.Height + d.FontSize * K * .2;
            Canvas.SetLeft(tb, x); Canvas.SetTop(tb, y);
            v.AnnotLayer.Children.Add(tb);
        }
        Put(d.HeaderLeft, true, 0); Put(d.HeaderCenter, true, 1); Put(d.HeaderRight, true, 2);
        Put(d.FooterLeft, false, 0); Put(d.FooterCenter, false, 1); Put(d.FooterRight, false, 2);
    }

    /// <summary>
    /// Redactions are resizable and movable only with a single quad, since resizing replaces the
    /// quads with one rectangle.
    /// </summary>
    private static bool IsResizable(Annot a) => a.Type is AnnotType.FreeText or AnnotType.Rect or AnnotType.Stamp
        or AnnotType.Signature or AnnotType.Ellipse || a.Type == AnnotType.Redact && a.Quads.Count == 1;
    private static bool IsMovable(Annot a) => a.Type is AnnotType.Note or AnnotType.FreeText or AnnotType.Ink or AnnotType.Rect
        or AnnotType.Stamp or AnnotType.Signature or AnnotType.Line or AnnotType.Ellipse
        || a.Type == AnnotType.Redact && a.Quads.Count == 1;

    /// <summary>Fixed-size annotations keep their point size (zoom shouldn't deform them).</summary>
    private Rect AnnotViewRect(PageView v, Annot a)
    {
        if (a.Type == AnnotType.Note)
        {
            var r = v.ToViewRect(a.Rect);
            // The same 24 × 24 box the note icon is drawn in, so hit testing, the frame and popups
            // line up with what is visible.
            return new Rect(r.Left, r.Top, 24, 24);
        }
        return v.ToViewRect(a.Bounds);
    }

    private void DrawSelectionFrame(PageView v, Annot a)
    {
        var r = AnnotViewRect(v, a);
        // The frame sits 3 dip outside the annotation; HitHandle inflates by the same amount, so
        // the corners it tests are the ones drawn here.
        r.Inflate(3, 3);
        var frame = new Rectangle { Width = r.Width, Height = r.Height, Stroke = Ui.Res("Accent"), StrokeThickness = 1.2, StrokeDashArray = new DoubleCollection { 4, 3 } };
        Canvas.SetLeft(frame, r.Left); Canvas.SetTop(frame, r.Top);
        v.SelectionLayer.Children.Add(frame);
        if (!IsResizable(a)) return;
        foreach (var (id, p) in Corners(r))
        {
            var h = new Rectangle { Width = 10, Height = 10, Fill = Brushes.White, Stroke = Ui.Res("Accent"), StrokeThickness = 1.5 };
            // Handles are 10 × 10 squares centred on the corners; HitHandle accepts presses within
            // 7 dip, a little larger than the drawn square.
            Canvas.SetLeft(h, p.X - 5); Canvas.SetTop(h, p.Y - 5);
            v.SelectionLayer.Children.Add(h);
        }
    }

    private static IEnumerable<(string Id, Point P)> Corners(Rect r) => new[]
    {
        ("nw", r.TopLeft), ("ne", r.TopRight), ("sw", r.BottomLeft), ("se", r.BottomRight),
    };

    // ---- Search highlights ---------------------------------------------------

    public void SetSearchHits(List<SearchHit> hits, int active = -1)
    {
        // Replaces the hit list and redraws; an active index outside the list just highlights
        // nothing.
        _hits = hits;
        _activeHit = active;
        RefreshAnnots();
    }

    public void SetActiveHit(int i)
    {
        _activeHit = i;
        RefreshAnnots();
        // Scrolls to the union of all the hit's rectangles, so a hit spanning several lines is
        // brought into view as a whole.
        if (i >= 0 && i < _hits.Count)
            ScrollToRect(_hits[i].PageId, PdfStudio.Core.PdfRect.Union(_hits[i].Rects));
    }

    // ---- New annotations -----------------------------------------------------

    private Annot NewAnnot(PageView v, AnnotType type, Rgb color) =>
        new Annot { PageId = v.Entry.Id, Type = type, Color = color, Author = Author(), Modified = DateTime.Now };

    /// <summary>
    /// New annotations record Author() and the current time; redactions also take the configured
    /// fill and a trimmed label, with a blank label stored as null.
    /// </summary>
    private Annot NewRedact(PageView v)
    {
        var a = NewAnnot(v, AnnotType.Redact, Rgb.Black);
        a.Fill = Options.RedactFill;
        a.OverlayText = string.IsNullOrWhiteSpace(Options.RedactLabel) ? null : Options.RedactLabel.Trim();
        return a;
    }

    // ---- Pointer input -------------------------------------------------------

    private enum Drag { None, Pan, Text, Area, Ink, Move, Resize, Line }
    /// <summary>
    /// OnPageMove and OnPageUp do nothing while this is None; OnPageUp resets it before acting on
    /// the gesture.
    /// </summary>
    private Drag _drag = Drag.None;
    private PageView? _dragPage;
    private Point _dragStart;
    private Point _panStart, _panOffset;
    private Shape? _preview;
    private Polyline? _inkLine;
    /// <summary>
    /// _dragAnnot is the live annotation being moved or resized and _dragOriginal a clone taken at
    /// mouse-down, from which every move step is recomputed.
    /// </summary>
    private Annot? _dragAnnot, _dragOriginal;
    private string? _handle;
    /// <summary>
    /// Set once a move or resize has been committed to the session, so a gesture commits once
    /// however many mouse moves it has.
    /// </summary>
    private bool _dragCommitted;
    /// <summary>
    /// Character index where the text drag started; the selection spans from it to the character
    /// under the pointer.
    /// </summary>
    private int _anchorChar;

    private void OnViewerScrollChanged(object sender, ScrollChangedEventArgs e) => OnScrolled();

    /// <summary>
    /// Only width changes refit a fit mode; every size change re-renders, since other pages may now
    /// be near the viewport.
    /// </summary>
    private void OnViewerSizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (ZoomMode != ZoomMode.Custom && e.WidthChanged) ApplyZoomMode();
        ScheduleRender();
    }

    private void OnViewerMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Middle) StartPan(e);
    }

    /// <summary>
    /// Captures the mouse on the viewer itself and attaches move and up handlers just for this pan;
    /// PanUp removes them again.
    /// </summary>
    private void StartPan(MouseButtonEventArgs e)
    {
        _drag = Drag.Pan;
        _panStart = e.GetPosition(this);
        _panOffset = new Point(HorizontalOffset, VerticalOffset);
        CaptureMouse();
        MouseMove += PanMove;
        MouseUp += PanUp;
        Cursor = Cursors.SizeAll;
        e.Handled = true;
    }

    private void PanMove(object sender, MouseEventArgs e)
    {
        if (_drag != Drag.Pan) return;
        var p = e.GetPosition(this);
        // Scrolling moves opposite to the pointer, from the offsets captured at the start, so the
        // content follows the hand.
        ScrollToHorizontalOffset(_panOffset.X - (p.X - _panStart.X));
        ScrollToVerticalOffset(_panOffset.Y - (p.Y - _panStart.Y));
    }

    private void PanUp(object sender, MouseButtonEventArgs e)
    {
        _drag = Drag.None;
        MouseMove -= PanMove;
        MouseUp -= PanUp;
        ReleaseMouseCapture();
        Cursor = null;
    }

    /// <summary>
    /// Decides what a left press on a page starts, in priority order: finish an open editor or note
    /// popup, pan, resize handle, annotation hit, text selection, then the active tool's creation
    /// gesture.
    /// </summary>
    private void OnPageDown(object sender, MouseButtonEventArgs e)
    {
        if (_s == null || sender is not PageView v) return;
        // Presses inside a popover, note popup or editor bubble up to the page and are left to
        // those controls.
        if (IsInsidePopup(e.OriginalSource as DependencyObject)) return;
        Focus();
        var p = e.GetPosition(v);

        // A press while the inline editor is open only commits it; it does not also start a new
        // gesture.
        if (_editor != null) { CommitEditor(); e.Handled = true; return; }
        if (_notePopup != null) { ClosePopups(); e.Handled = true; return; }

        var tool = EffectiveTool;
        if (tool == Tool.Hand) { StartPan(e); return; }

        // Moving/resizing an existing annotation (works under Select; redactions can
        // also be grabbed with the area redaction tool). A read-only session only selects.
        string? handle = tool == Tool.Select && !_s.ReadOnly ? HitHandle(v, p) : null;
        if (handle != null)
        {
            // HitHandle returns a handle only for the selected annotation on this page, so First
            // finds it.
            BeginAnnotDrag(v, p, _s.Annots.First(a => a.Id == _s.SelectedAnnotId), Drag.Resize, handle);
            e.Handled = true;
            return;
        }
        var hit = tool is Tool.Select or Tool.RedactArea ? HitAnnot(v, p) : null;
        // The area-redaction tool can grab existing redactions, while other annotations are
        // ignored under it so a new area can be drawn over them.
        if (hit != null && (tool == Tool.Select || hit.Type == AnnotType.Redact))
        {
            SelectAnnot(hit.Id);
            // Movable annotations start a move; in a read-only session a note instead opens its
            // popup, whose text box is then read-only.
            if (IsMovable(hit) && !_s.ReadOnly)
                BeginAnnotDrag(v, p, hit, Drag.Move, null);
            else if (hit.Type == AnnotType.Note)
                OpenNotePopup(hit.Id);
            e.Handled = true;
            return;
        }

        if (_s.SelectedAnnotId != null) SelectAnnot(null);
        ClosePopups();
        // Read-only sessions allow only selection; every creation tool stops here.
        if (_s.ReadOnly && tool != Tool.Select) return;

        var (x, y) = v.ToPdf(p);
        var text = _s.Text(v.Entry);

        if (tool == Tool.Select || MarkupTools.Contains(tool))
        {
            // Start character selection.
            int ch = text.CharAt(x, y, 3);
            // Under Select and the markup tools, a press near a character (tolerance 3) starts a
            // text selection; elsewhere the markup tools fall back to an area drag and Select does
            // nothing.
            if (ch >= 0)
            {
                ClearTextSelection();
                _selPage = v; _selA = ch; _selB = ch; _anchorChar = ch;
                StartDrag(v, p, Drag.Text);
                e.Handled = true;
            }
            else
            {
                ClearTextSelection();
                if (tool == Tool.Select) return;
                StartAreaDrag(v, p, tool);
                e.Handled = true;
            }
            return;
        }

        switch (tool)
        {
            case Tool.Note:
                // The note's rectangle spans from the press point to a point 24 dip down and
                // right, converted to PDF space.
                var anchor = p + new Vector(24, 24);
                var (ax, ay) = v.ToPdf(anchor);
                var a = NewAnnot(v, AnnotType.Note, Options.Colors[Tool.Note]);
                a.Rect = PdfStudio.Core.PdfRect.FromPoints(x, y, ax, ay);
                _s.Commit(ChangeKind.Annots, () => _s.Annots.Add(a));
                SelectAnnot(a.Id);
                OpenNotePopup(a.Id);
                e.Handled = true;
                break;
            case Tool.Signature:
                if (Options.Signature is { } sig)
                {
                    // 150 pt wide, at most 55 pt tall, keeping the signature's shape.
                    double wPt = 150;
                    // Size follows the signature's aspect: aspect 2 gives 150 × 75 pt, over the 55
                    // pt limit, so it becomes 110 × 55 pt.
                    double hPt = wPt / sig.Aspect;
                    if (hPt > 55) { hPt = 55; wPt = hPt * sig.Aspect; }
                    var size = new Vector(wPt * v.K, hPt * v.K);
                    // The signature is centred on the press point.
                    var vr = new Rect(p.X - size.X / 2, p.Y - size.Y / 2, size.X, size.Y);
                    var si = NewAnnot(v, AnnotType.Signature, Rgb.Black);
                    si.Image = sig;
                    si.Rect = v.ToPdfRect(vr);
                    // Storing the page's own rotation keeps the signature upright as the page is
                    // shown now, relative rotation 0 in AnnotVisuals.
                    si.Rotation = (v.Geometry.PageRotation + v.Geometry.ExtraQuarterTurns * 90) % 360;
                    _s.Commit(ChangeKind.Annots, () => _s.Annots.Add(si));
                    // Switching to Select right after placing means the next press selects rather
                    // than placing another signature.
                    SetTool(Tool.Select);   // fresh gesture: don't re-resize on the next click
                    SelectAnnot(si.Id);
                    SignaturePlaced?.Invoke();
                    e.Handled = true;
                }
                break;
            case Tool.Stamp:
                string headline = Options.StampText.Trim();
                // With the date option a second line carries the date, followed by the author when
                // one is known.
                if (Options.StampAddDate) headline += "\n" + DateTime.Now.ToString("yyyy-MM-dd") + (Author() is { } au ? " " + au : "");
                var lines = headline.Split('\n');
                // Width is the widest line, the headline measured in bold at 22 pt and the others
                // at 10 pt, plus 26 pt; height is 40 pt for one line and 54 for more.
                double stampW = Math.Max(Helvetica.BoldWidth(lines[0], 22),
                    lines.Skip(1).Select(l => Helvetica.BoldWidth(l, 10)).DefaultIfEmpty(0).Max()) + 26;
                double stampH = lines.Length > 1 ? 54 : 40;
                var sr = new Rect(p.X - stampW * v.K / 2, p.Y - stampH * v.K / 2, stampW * v.K, stampH * v.K);
                var sa = NewAnnot(v, AnnotType.Stamp, Options.StampColor);
                sa.OverlayText = headline;
                sa.Rect = v.ToPdfRect(sr);
                sa.Rotation = (v.Geometry.PageRotation + v.Geometry.ExtraQuarterTurns * 90) % 360;
                _s.Commit(ChangeKind.Annots, () => _s.Annots.Add(sa));
                SetTool(Tool.Select);
                SelectAnnot(sa.Id);
                e.Handled = true;
                break;
            case Tool.Line:
            case Tool.Arrow:
                // A preview line follows the pointer; OnPageUp removes it and creates the real
                // annotation.
                _preview = new Line { X1 = p.X, Y1 = p.Y, X2 = p.X, Y2 = p.Y,
                    Stroke = Ui.Brush(Options.Colors[tool]),
                    StrokeThickness = Math.Max(1, Options.RectWidth * v.K),
                    StrokeEndLineCap = tool == Tool.Arrow ? PenLineCap.Triangle : PenLineCap.Round };
                v.Overlay.Children.Add(_preview);
                StartDrag(v, p, Drag.Line);
                e.Handled = true;
                break;
            case Tool.FreeText:
            case Tool.Rect:
            case Tool.RedactArea:
            case Tool.Ellipse:
            case Tool.Whiteout:
                StartAreaDrag(v, p, tool);
                e.Handled = true;
                break;
            case Tool.Ink:
                // The stroke is collected in view coordinates and converted to PDF space only when
                // it ends.
                _inkLine = new Polyline { Stroke = Ui.Brush(Options.Colors[Tool.Ink]),
                    StrokeThickness = Options.InkWidth * v.K, StrokeLineJoin = PenLineJoin.Round,
                    StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round };
                _inkLine.Points.Add(p);
                v.Overlay.Children.Add(_inkLine);
                StartDrag(v, p, Drag.Ink);
                e.Handled = true;
                break;
        }
    }

    /// <summary>
    /// Capturing on the page keeps moves and the release reaching this page's handlers even when
    /// the pointer leaves it.
    /// </summary>
    private void StartDrag(PageView v, Point p, Drag kind)
    {
        _drag = kind;
        _dragPage = v;
        _dragStart = p;
        v.CaptureMouse();
    }

    private void StartAreaDrag(PageView v, Point p, Tool tool)
    {
        // RedactText appears here because markup tools fall back to an area drag when the press
        // misses text.
        bool redact = tool is Tool.RedactArea or Tool.RedactText;
        _preview = new Rectangle
        {
            Fill = new SolidColorBrush(redact
                ? Color.FromArgb(40, 217, 45, 32)
                : tool == Tool.Highlight ? Color.FromArgb(100, 250, 204, 21) : Color.FromArgb(20, 37, 99, 235)),
            Stroke = redact ? Ui.Res("Danger") : Ui.Res("Accent"), StrokeThickness = 1, StrokeDashArray = new DoubleCollection { 4, 3 },
        };
        Canvas.SetLeft(_preview, p.X); Canvas.SetTop(_preview, p.Y);
        v.Overlay.Children.Add(_preview);
        StartDrag(v, p, Drag.Area);
    }

    private void BeginAnnotDrag(PageView v, Point p, Annot a, Drag kind, string? handle)
    {
        _dragAnnot = a;
        // The clone keeps the pre-drag geometry for recomputing moves, as the resize reference and
        // as the before-state in EnsureDragCommitted.
        _dragOriginal = a.Clone();
        _handle = handle;
        _dragCommitted = false;
        StartDrag(v, p, kind);
    }

    private void OnPageMove(object sender, MouseEventArgs e)
    {
        if (_drag == Drag.None || _dragPage == null || _s == null) return;
        var v = _dragPage;
        var p = e.GetPosition(v);
        // Positions are clamped to the page, so previews and geometry are computed from a point on
        // it.
        p = new Point(Math.Clamp(p.X, 0, v.Width), Math.Clamp(p.Y, 0, v.Height));

        switch (_drag)
        {
            case Drag.Text:
                var (x, y) = v.ToPdf(p);
                // The wide tolerance of 40 keeps the selection growing while the pointer crosses
                // gaps between lines; finding no character leaves it as it was.
                int ch = _s.Text(v.Entry).CharAt(x, y, 40);
                if (ch >= 0)
                {
                    // The range is ordered by index and made half-open: dragging from character 10
                    // back to 4 selects 4 up to 11.
                    _selA = Math.Min(_anchorChar, ch);
                    _selB = Math.Max(_anchorChar, ch) + 1;
                    DrawPage(v);
                }
                break;

            case Drag.Area:
                if (_preview != null)
                {
                    // Rect built from two points normalises the corners, so dragging up or left
                    // also gives a positive size.
                    var r = new Rect(_dragStart, p);
                    Canvas.SetLeft(_preview, r.Left); Canvas.SetTop(_preview, r.Top);
                    _preview.Width = r.Width; _preview.Height = r.Height;
                }
                break;

            case Drag.Ink:
                if (_inkLine != null)
                {
                    var last = _inkLine.Points[^1];
                    // Points closer than 1.5 dip to the previous one are dropped to keep the
                    // stroke small before simplification.
                    if ((last - p).Length >= 1.5) _inkLine.Points.Add(p);
                }
                break;

            case Drag.Line:
                if (_preview is Line ln)
                {
                    if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0) p = Snap45(_dragStart, p);
                    ln.X2 = p.X; ln.Y2 = p.Y;
                }
                break;

            case Drag.Move:
                if (_dragAnnot != null && _dragOriginal != null)
                {
                    var viewDelta = p - _dragStart;
                    // Moves under 3 dip are ignored until the gesture commits, so a plain click to
                    // select leaves the document unchanged; once committed, every move applies.
                    if (_dragCommitted || viewDelta.Length >= 3)
                    {
                        EnsureDragCommitted();
                        var (x0, y0) = v.ToPdf(_dragStart);
                        var (x1, y1) = v.ToPdf(p);
                        // Each step translates a fresh clone of the original by the total
                        // PDF-space delta, so rounding does not build up over many mouse events.
                        var moved = _dragOriginal.Clone();
                        moved.Translate(x1 - x0, y1 - y0);
                        CopyGeometry(moved, _dragAnnot);
                        DrawPage(v);
                    }
                }
                break;

            case Drag.Resize:
                if (_dragAnnot != null && _dragOriginal != null && _handle != null)
                {
                    EnsureDragCommitted();
                    // Resizing starts from the pre-drag view rectangle; each letter in the handle
                    // id moves one edge, kept at least 8 dip from the opposite edge.
                    var r = AnnotViewRect(v, _dragOriginal);
                    double nx0 = r.Left, ny0 = r.Top, nx1 = r.Right, ny1 = r.Bottom;
                    if (_handle.Contains('w')) nx0 = Math.Min(p.X, nx1 - 8);
                    if (_handle.Contains('e')) nx1 = Math.Max(p.X, nx0 + 8);
                    if (_handle.Contains('n')) ny0 = Math.Min(p.Y, ny1 - 8);
                    if (_handle.Contains('s')) ny1 = Math.Max(p.Y, ny0 + 8);
                    if (_dragAnnot.Type == AnnotType.Signature && r.Width > 0 && r.Height > 0)
                    {
                        // Signatures scale uniformly: the horizontal pull sets the width
                        // and the height follows, so corner handles never stretch them.
                        double keep = r.Height / r.Width;
                        // With a horizontal handle the width comes from the drag and the height
                        // follows the original ratio, while the edges opposite the handle stay
                        // fixed: a 100 × 40 dip signature dragged to 150 wide becomes 150 × 60.
                        double w = _handle.Contains('w') || _handle.Contains('e') ? nx1 - nx0 : (ny1 - ny0) / keep;
                        double hh = w * keep;
                        if (_handle.Contains('w')) nx0 = nx1 - w; else nx1 = nx0 + w;
                        if (_handle.Contains('n')) ny0 = ny1 - hh; else ny1 = ny0 + hh;
                    }
                    var rr = v.ToPdfRect(new Rect(new Point(nx0, ny0), new Point(nx1, ny1)));
                    // A redaction's geometry is its quads, replaced by a single quad for the new
                    // rectangle.
                    if (_dragAnnot.Type == AnnotType.Redact) _dragAnnot.Quads = new List<Quad> { Quad.FromRect(rr) };
                    else _dragAnnot.Rect = rr;
                    DrawPage(v);
                }
                break;
        }
    }

    /// <summary>
    /// Records a move or resize with the session once per gesture. The live annotation is first put
    /// back to its pre-drag geometry and the dragged geometry is applied inside the committed
    /// action, so the change happens within Commit rather than before it.
    /// </summary>
    private void EnsureDragCommitted()
    {
        if (_dragCommitted || _s == null || _dragAnnot == null) return;
        _dragCommitted = true;
        ClosePopups();
        var live = _dragAnnot;
        var before = _dragOriginal!.Clone();
        var after = live.Clone();
        CopyGeometry(before, live);
        // Later moves keep changing the live annotation directly; OnPageUp calls Emit once at the
        // end of the gesture.
        _s.Commit(ChangeKind.Annots, () => CopyGeometry(after, live));
        live.Modified = DateTime.Now;
    }

    private static void CopyGeometry(Annot from, Annot to)
    {
        // Arrays are cloned so the two annotations never share quad or path buffers and later
        // edits of one cannot change the other.
        to.Quads = from.Quads.Select(q => new Quad((double[])q.P.Clone())).ToList();
        to.Rect = from.Rect;
        to.Paths = from.Paths.Select(p => (double[])p.Clone()).ToList();
    }

    private void OnPageUp(object sender, MouseButtonEventArgs e)
    {
        if (_drag == Drag.None || _dragPage == null || _s == null) return;
        var v = _dragPage;
        var drag = _drag;
        // The drag state is cleared and capture released before acting, so anything run while
        // committing sees no gesture in progress.
        _drag = Drag.None;
        v.ReleaseMouseCapture();
        var p = e.GetPosition(v);

        switch (drag)
        {
            case Drag.Text:
                // A text drag with a markup tool becomes an annotation at once; under Select it
                // stays a selection for copying or the context menu.
                if (MarkupTools.Contains(Tool) && _selB > _selA) CreateMarkupFromSelection(Tool);
                break;

            case Drag.Area:
                if (_preview != null) v.Overlay.Children.Remove(_preview);
                _preview = null;
                var r = new Rect(_dragStart, p);
                FinishArea(v, r);
                break;

            case Drag.Line:
                if (_preview != null) v.Overlay.Children.Remove(_preview);
                _preview = null;
                if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0) p = Snap45(_dragStart, p);
                var d = p - _dragStart;
                // Lines shorter than 4 dip are treated as clicks and discarded.
                if (d.Length >= 4)
                {
                    var (sx, sy) = v.ToPdf(_dragStart);
                    var (ex, ey) = v.ToPdf(p);
                    var lineTool = EffectiveTool;
                    var a = NewAnnot(v, AnnotType.Line, Options.Colors[lineTool == Tool.Arrow ? Tool.Arrow : Tool.Line]);
                    // End points are stored in PDF units rounded to 2 decimals.
                    a.Paths = new List<double[]> { new[] { Math.Round(sx, 2), Math.Round(sy, 2), Math.Round(ex, 2), Math.Round(ey, 2) } };
                    a.Arrow = lineTool == Tool.Arrow;
                    a.Width = Options.RectWidth;
                    _s.Commit(ChangeKind.Annots, () => _s.Annots.Add(a));
                }
                break;

            case Drag.Ink:
                if (_inkLine != null)
                {
                    v.Overlay.Children.Remove(_inkLine);
                    // Ramer–Douglas–Peucker with a 0.8 dip tolerance drops points that barely bend
                    // the stroke before conversion to PDF space.
                    var pts = Simplify(_inkLine.Points.ToList(), 0.8);
                    var flat = new List<double>();
                    foreach (var q in pts) { var (x, y) = v.ToPdf(q); flat.Add(Math.Round(x, 2)); flat.Add(Math.Round(y, 2)); }
                    _inkLine = null;
                    var a = NewAnnot(v, AnnotType.Ink, Options.Colors[Tool.Ink]);
                    a.Paths = new List<double[]> { flat.ToArray() };
                    a.Width = Options.InkWidth;
                    _s.Commit(ChangeKind.Annots, () => _s.Annots.Add(a));
                }
                break;

            case Drag.Move:
            case Drag.Resize:
                // A committed gesture just needs the final change notification; one that never
                // moved on a note opens its popup. ShowPopover rebuilds the toolbar in both cases,
                // since EnsureDragCommitted closes popups when a gesture commits.
                bool committed = _dragCommitted;
                var live = _dragAnnot;
                _dragAnnot = null; _dragOriginal = null;
                if (committed) _s.Emit(ChangeKind.Annots);
                else if (live?.Type == AnnotType.Note) OpenNotePopup(live.Id);
                ShowPopover();
                break;
        }
        _dragPage = null;
    }

    /// <summary>
    /// Keeps the length and rounds the direction to the nearest multiple of 45°: a drag of (10, 9)
    /// has angle ≈ 42° and length ≈ 13.45, giving (9.51, 9.51).
    /// </summary>
    private static Point Snap45(Point a, Point b)
    {
        var d = b - a;
        double step = Math.PI / 4;
        double ang = Math.Round(Math.Atan2(d.Y, d.X) / step) * step;
        double len = d.Length;
        return new Point(a.X + Math.Cos(ang) * len, a.Y + Math.Sin(ang) * len);
    }

    private void FinishArea(PageView v, Rect r)
    {
        // Only reached from OnPageUp, which returns early without a session, hence the
        // null-forgiving read.
        var s = _s!;
        var tool = EffectiveTool;

        if (tool == Tool.FreeText)
        {
            // A press without a real drag (under 12 × 8 dip) opens a default box 220 pt wide and
            // max(font size × 1.6 + 8, 30) pt tall; 12 pt text gives 27.2, raised to 30 pt.
            if (r.Width < 12 || r.Height < 8) // a click → default-sized box
                r = new Rect(r.Left, r.Top, 220 * v.K, Math.Max(Options.FontSize * 1.6 + 8, 30) * v.K);
            OpenFreeTextEditor(v, r, null);
            return;
        }

        // The other tools ignore areas under 3 dip on either side.
        if (r.Width < 3 || r.Height < 3) return;

        Annot a;
        if (tool == Tool.Rect)
        {
            a = NewAnnot(v, AnnotType.Rect, Options.Colors[Tool.Rect]);
            a.Rect = v.ToPdfRect(r);
            a.Width = Options.RectWidth;
        }
        else if (tool == Tool.Ellipse)
        {
            a = NewAnnot(v, AnnotType.Ellipse, Options.Colors[Tool.Ellipse]);
            a.Rect = v.ToPdfRect(r);
            a.Width = Options.RectWidth;
        }
        else if (tool == Tool.Whiteout)
        {
            // Whiteout is a borderless white-filled rectangle; ShowPopover recognises it through
            // IsWhiteout and hides the colour and width controls.
            a = NewAnnot(v, AnnotType.Rect, new Rgb(1, 1, 1)); // same colour as the page
            a.Fill = new Rgb(1, 1, 1); a.Width = 0;
            a.Rect = v.ToPdfRect(r);
        }
        else if (tool is Tool.RedactArea or Tool.RedactText)
        {
            a = NewRedact(v);
            a.Quads = new List<Quad> { Quad.FromRect(v.ToPdfRect(r)) };
        }
        else
        {
            // Markup tools that reach an area drag map to their own type, with Highlight for any
            // tool not matched.
            var type = tool switch { Tool.Underline => AnnotType.Underline, Tool.StrikeOut => AnnotType.StrikeOut, _ => AnnotType.Highlight };
            a = NewAnnot(v, type, Options.Colors[tool]);
            a.Quads = new List<Quad> { v.ViewRectToQuad(r) };
        }
        s.Commit(ChangeKind.Annots, () => s.Annots.Add(a));
        // Shapes are selected after creation so their handles and toolbar appear; markups and
        // redactions are not.
        if (tool == Tool.Rect || tool is Tool.Ellipse or Tool.Whiteout)
            SelectAnnot(a.Id);
    }

    // ---- Text selection + markup -------------------------------------------

    public bool HasTextSelection => _selPage != null && _selB > _selA;

    /// <summary>
    /// Turns the text selection into one annotation with a quad per text rectangle and clears the
    /// selection; nothing happens in read-only sessions or when the range yields no rectangles. A
    /// tool without a configured colour falls back to yellow.
    /// </summary>
    public void CreateMarkupFromSelection(Tool tool)
    {
        if (_s == null || _selPage == null || _selB <= _selA || _s.ReadOnly) return;
        var v = _selPage;
        var rects = _s.Text(v.Entry).RectsForRange(_selA, _selB, 0.3);
        if (rects.Count == 0) return;
        var type = tool switch { Tool.Underline => AnnotType.Underline, Tool.StrikeOut => AnnotType.StrikeOut, Tool.RedactText => AnnotType.Redact, _ => AnnotType.Highlight };
        var a = type == AnnotType.Redact ? NewRedact(v) : NewAnnot(v, type, Options.Colors.GetValueOrDefault(tool, Rgb.Yellow));
        a.Quads = rects.Select(Quad.FromRect).ToList();
        ClearTextSelection();
        _s.Commit(ChangeKind.Annots, () => _s.Annots.Add(a));
    }

    /// <summary>
    /// An empty string when nothing is selected, so callers can test Length.
    /// </summary>
    public string SelectedText =>
        _s != null && _selPage != null && _selB > _selA ? _s.Text(_selPage.Entry).GetText(_selA, _selB) : "";

    public void CopySelection()
    {
        string t = SelectedText;
        if (t.Length > 0)
        {
            // Clipboard access can throw when another process holds the clipboard; the copy is
            // then dropped without a message.
            try { Clipboard.SetText(t); } catch { }
        }
    }

    public void ClearTextSelection()
    {
        // The old page is redrawn after the fields are reset so its selection rectangles
        // disappear.
        var v = _selPage;
        _selPage = null; _selA = _selB = -1;
        if (v != null) DrawPage(v);
    }

    // ---- Context menu ------------------------------------------------------

    private void OnPageRightClick(object sender, MouseButtonEventArgs e)
    {
        // Builds a menu for the annotation under the pointer, or else for the current text
        // selection; with neither, no menu opens and the event stays unhandled. Editing items are
        // disabled rather than hidden in read-only sessions.
        if (_s == null || sender is not PageView v) return;
        var p = e.GetPosition(v);
        var menu = new ContextMenu();
        var hit = HitAnnot(v, p);
        if (hit != null)
        {
            SelectAnnot(hit.Id);
            MenuItem(menu, "Kommentar…", () => OpenNotePopup(hit.Id), !_s.ReadOnly);
            if (hit.Type == AnnotType.FreeText)
                MenuItem(menu, "Redigera text", () => EditFreeText(hit.Id), !_s.ReadOnly);
            menu.Items.Add(new Separator());
            MenuItem(menu, "Ta bort", DeleteSelected, !_s.ReadOnly);
        }
        else if (HasTextSelection)
        {
            MenuItem(menu, "Kopiera", CopySelection, true);
            menu.Items.Add(new Separator());
            MenuItem(menu, "Markera", () => CreateMarkupFromSelection(Tool.Highlight), !_s.ReadOnly);
            MenuItem(menu, "Understryk", () => CreateMarkupFromSelection(Tool.Underline), !_s.ReadOnly);
            MenuItem(menu, "Genomstryk", () => CreateMarkupFromSelection(Tool.StrikeOut), !_s.ReadOnly);
            MenuItem(menu, "Maskera", () => CreateMarkupFromSelection(Tool.RedactText), !_s.ReadOnly);
            string sel = SelectedText.Trim();
            // Redact-all is offered only for 1–80 characters after trimming; the label shows at
            // most the first 30 followed by an ellipsis, and the request goes out through
            // RedactAllRequested.
            if (sel.Length is > 0 and <= 80)
                MenuItem(menu, "Maskera alla förekomster av ”" + (sel.Length > 30 ? sel[..30] + "…" : sel) + "”",
                    () => RedactAllRequested?.Invoke(sel), !_s.ReadOnly);
        }
        else return;
        menu.PlacementTarget = v;
        menu.IsOpen = true;
        e.Handled = true;
    }

    public event Action<string>? RedactAllRequested;

    /// <summary>
    /// Adds an item that runs the given action when clicked and returns it.
    /// </summary>
    private MenuItem MenuItem(ContextMenu menu, string header, Action run, bool enabled = true)
    {
        var item = new MenuItem { Header = header, IsEnabled = enabled };
        item.Click += (_, _) => run();
        menu.Items.Add(item);
        return item;
    }

    // ---- Hit testing & handles ---------------------------------------------

    private Annot? HitAnnot(PageView v, Point p)
    {
        // Walks annotations from last to first, so the one drawn on top wins.
        if (_s == null) return null;
        foreach (var a in Enumerable.Reverse(_s.AnnotsForPage(v.Entry.Id)))
        {
            var r = AnnotViewRect(v, a);
            r.Inflate(3, 3);
            if (a.Type == AnnotType.Line && a.Paths.Count > 0 && a.Paths[0].Length >= 4)
            {
                var l = a.Paths[0];
                // Lines are hit by distance to their segment: within half the stroke plus 3 dip,
                // and never less than 6 dip for thin lines.
                if (DistanceToSegment(p, v.ToView(l[0], l[1]), v.ToView(l[2], l[3])) <= Math.Max(6, a.Width * v.K / 2 + 3)) return a;
                continue;
            }
            if (a.IsMarkup)
            {
                // Markups are hit only on their quads, each widened by 1 dip, so the space between
                // the lines of a multi-line markup is not part of it.
                if (a.Quads.Any(q => { var qr = v.ToViewRect(q.Bounds); qr.Inflate(1, 1); return qr.Contains(p); })) return a;
                continue;
            }
            // Everything else uses its view rectangle widened by 3 dip.
            if (r.Contains(p)) return a;
        }
        return null;
    }

    private static double DistanceToSegment(Point p, Point a, Point b)
    {
        var ab = b - a;
        // t is p's projection onto the segment, clamped to 0–1 so points beyond an end measure to
        // that end; a zero-length segment measures to its start.
        double t = ab.LengthSquared < 1e-9 ? 0 : Math.Clamp((p - a) * ab / ab.LengthSquared, 0, 1);
        return (p - (a + ab * t)).Length;
    }

    private string? HitHandle(PageView v, Point p)
    {
        string? id = _s?.SelectedAnnotId;
        if (id == null) return null;
        // Only the selected annotation, and only when it lies on this page, can show handles.
        var a = _s!.Annots.FirstOrDefault(x => x.Id == id && x.PageId == v.Entry.Id);
        if (a == null || !IsResizable(a)) return null;
        var r = AnnotViewRect(v, a);
        r.Inflate(3, 3);
        foreach (var (handle, c) in Corners(r))
            if (Math.Abs(p.X - c.X) <= 7 && Math.Abs(p.Y - c.Y) <= 7) return handle;
        return null;
    }

    private bool IsInsidePopup(DependencyObject? d)
    {
        while (d != null)
        {
            if (d == _popover || d == _notePopup || d == _editor) return true;
            // Walks visual parents, switching to logical parents for nodes that are not visuals,
            // so presses on text elements inside a popup's TextBox are still recognised.
            d = d is Visual || d is System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);
        }
        return false;
    }

    /// <summary>
    /// Stores the selection in the session, redraws, notifies listeners and rebuilds the toolbar
    /// for the new selection, or removes it for null.
    /// </summary>
    public void SelectAnnot(string? id)
    {
        if (_s == null) return;
        _s.SelectedAnnotId = id;
        RefreshAnnots();
        AnnotSelectionChanged?.Invoke();
        ShowPopover();
    }

    /// <summary>Jump to an annotation, switch to Select mode (so it's interactive)
    /// and select it — used by the comments panel and annotation notifications.</summary>
    public void RevealAnnot(string id)
    {
        var a = _s?.Annots.FirstOrDefault(x => x.Id == id);
        if (a == null) return;
        // Switching tools clears a selection, so it happens before the annotation is selected.
        if (Tool != Tool.Select) SetTool(Tool.Select);
        ScrollToRect(a.PageId, a.Bounds);
        SelectAnnot(id);
    }

    public void DeleteSelected()
    {
        if (_s == null || _s.ReadOnly) return;
        string? id = _s.SelectedAnnotId;
        if (id == null) return;
        // The selection is cleared before the removal so nothing still names the removed id as
        // selected.
        _s.SelectedAnnotId = null;
        ClosePopups();
        _s.Commit(ChangeKind.Annots, () => _s.Annots.RemoveAll(a => a.Id == id));
        AnnotSelectionChanged?.Invoke();
    }

    public void ClosePopups()
    {
        // Closing the note popup saves its text through _notePopupCommit before removing it.
        RemovePopover();
        if (_notePopup != null)
        {
            _notePopupCommit?.Invoke();
            (_notePopup.Parent as Canvas)?.Children.Remove(_notePopup);
            _notePopup = null;
            _notePopupCommit = null;
        }
    }

    private void RemovePopover()
    {
        if (_popover != null) (_popover.Parent as Canvas)?.Children.Remove(_popover);
        _popover = null;
    }

    // ---- Selection popover: contextual options -----------------------------

    private PageView? ViewFor(Annot a) => _views.FirstOrDefault(v => v.Entry.Id == a.PageId);

    /// <summary>
    /// Applies a change to the selected annotation inside a committed action that also stamps
    /// Modified, then rebuilds the toolbar so its controls show the new state.
    /// </summary>
    private void UpdateSelected(Action<Annot> change)
    {
        var s = _s;
        var a = s?.Annots.FirstOrDefault(x => x.Id == s.SelectedAnnotId);
        if (s == null || a == null) return;
        s.Commit(ChangeKind.Annots, () => { change(a); a.Modified = DateTime.Now; });
        ShowPopover(); // refresh controls (e.g. fill toggle)
    }

    /// <summary>
    /// Rebuilds the contextual toolbar for the selected annotation from scratch with only the
    /// sections its type needs and hangs it on its page's overlay. Read-only sessions and a
    /// selection whose page is not in this view get no toolbar.
    /// </summary>
    private void ShowPopover()
    {
        RemovePopover();
        var s = _s;
        var a = s?.Annots.FirstOrDefault(x => x.Id == s.SelectedAnnotId);
        if (s == null || a == null || s.ReadOnly) return;
        var v = ViewFor(a);
        if (v == null) return;

        var bar = new StackPanel { Orientation = Orientation.Horizontal };

        // Colour swatches (not for redactions).
        if (a.Type != AnnotType.Redact && !a.IsWhiteout)
        {
            // Highlights get the highlight palette and other types six fixed colours; the swatch
            // whose hex matches the current colour is marked.
            foreach (var col in a.Type == AnnotType.Highlight ? Rgb.HighlightColors :
                new[] { Rgb.Red, new Rgb(0.12, 0.35, 0.9), new Rgb(0.1, 0.6, 0.3), new Rgb(0.95, 0.55, 0.1), new Rgb(0.1, 0.1, 0.12), new Rgb(1, .82, .25) })
            {
                bar.Children.Add(Ui.Swatch(col, col.ToHex() == a.Color.ToHex(), () => UpdateSelected(x => x.Color = col)));
            }
            bar.Children.Add(Ui.Separator());
        }

        if (a.Type == AnnotType.Redact)
        {
            // Black is the suggested default; anything else fills with the colour.
            foreach (var (name, col) in Redaction.Fills)
            {
                // Choosing black stores a null fill, which AnnotVisuals draws as black.
                var swatch = Ui.Swatch(col, (a.Fill ?? Rgb.Black).ToHex() == col.ToHex(),
                    () => UpdateSelected(x => x.Fill = col.ToHex() == Rgb.Black.ToHex() ? null : col));
                swatch.ToolTip = name;
                bar.Children.Add(swatch);
            }
            bar.Children.Add(Ui.Separator());
            // A blank label becomes null and others are trimmed.
            var labelBox = LabelCombo(a.OverlayText, text => UpdateSelected(x => x.OverlayText = string.IsNullOrWhiteSpace(text) ? null : text.Trim()), 160);
            bar.Children.Add(labelBox);
            bar.Children.Add(Ui.Separator());
        }

        if (a.Type == AnnotType.FreeText)
        {
            // Font size steps by 1 pt between 6 and 72.
            bar.Children.Add(Ui.Tool("minus", null, "Mindre text", () => UpdateSelected(x => x.FontSize = Math.Max(6, x.FontSize - 1))));
            bar.Children.Add(Ui.Text($"{a.FontSize:0} pt", 12, null, Ui.Res("Muted")));
            bar.Children.Add(Ui.Tool("plus", null, "Större text", () => UpdateSelected(x => x.FontSize = Math.Min(72, x.FontSize + 1))));
            bar.Children.Add(Ui.Tool("text", null, "Redigera text", () => EditFreeText(a.Id)));
            bar.Children.Add(Ui.Separator());
        }

        if (a.Type == AnnotType.Stamp)
        {
            bar.Children.Add(Ui.Tool("text", null, "Ändra text i stämpeln", () =>
            {
                // Line breaks are shown as a vertical bar between spaces in the one-line prompt
                // and split back on the bar, dropping empty lines.
                string? t = Dialog.Prompt(Window.GetWindow(this), "Stämpel", "Text i stämpeln (en rad per rad, använd | för ny rad):", (a.OverlayText ?? "").Replace("\n", " | "), false);
                if (t != null) UpdateSelected(x => x.OverlayText = string.Join("\n", t.Split('|').Select(l => l.Trim()).Where(l => l.Length > 0)));
            }));
            bar.Children.Add(Ui.Separator());
        }

        if (a.Type == AnnotType.Line)
        {
            bar.Children.Add(Ui.Toggle("arrow", null, "Pilspets", a.Arrow, () => UpdateSelected(x => x.Arrow = !x.Arrow)));
            bar.Children.Add(Ui.Separator());
        }

        if (a.Type is AnnotType.Ink or AnnotType.Rect or AnnotType.Line or AnnotType.Ellipse && !a.IsWhiteout)
        {
            // Line width steps by 0.5 pt between 0.5 and 12.
            bar.Children.Add(Ui.Tool("minus", null, "Tunnare linje", () => UpdateSelected(x => x.Width = Math.Max(0.5, x.Width - 0.5))));
            bar.Children.Add(Ui.Text($"{a.Width:0.#} pt", 12, null, Ui.Res("Muted")));
            bar.Children.Add(Ui.Tool("plus", null, "Tjockare linje", () => UpdateSelected(x => x.Width = Math.Min(12, x.Width + 0.5))));
            bar.Children.Add(Ui.Separator());
        }

        // Redactions and notes get no add-comment button.
        if (a.Type != AnnotType.Redact && a.Type != AnnotType.Note)
            bar.Children.Add(Ui.Tool("note", null, "Lägg till kommentar", () => OpenNotePopup(a.Id)));

        bar.Children.Add(Ui.Tool("trash", null, "Ta bort (Delete)", DeleteSelected));

        _popover = new Border
        {
            Background = Ui.Res("Surface"), BorderBrush = Ui.Res("Border"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10), Padding = new Thickness(6, 4, 6, 4),
            Child = bar, Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 16, ShadowDepth = 3, Opacity = 0.18 },
        };
        // Z-index 50 keeps the toolbar above other overlay content; the note popup uses 60 and the
        // inline editor 70.
        Panel.SetZIndex(_popover, 50);
        v.Overlay.Children.Add(_popover);
        PositionPopover();
    }

    private void PositionPopover()
    {
        var s = _s;
        if (_popover == null || s == null) return;
        var a = s.Annots.FirstOrDefault(x => x.Id == s.SelectedAnnotId);
        var v = a != null ? ViewFor(a) : null;
        if (a == null || v == null) { RemovePopover(); return; }
        // The toolbar is moved to another page's overlay when the selection's page differs from
        // its current parent.
        if (_popover.Parent != v.Overlay)
        {
            (_popover.Parent as Canvas)?.Children.Remove(_popover);
            v.Overlay.Children.Add(_popover);
        }
        var r = AnnotViewRect(v, a);
        _popover.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        double bw = _popover.DesiredSize.Width;
        // Left-aligned with the annotation but kept 4 dip inside the page; placed 50 dip above it,
        // or 8 dip below when 50 dip above would be above the page top.
        double left = Math.Max(4, Math.Min(v.Width - bw - 4, r.Left));
        double topSpace = r.Top - 50;
        Canvas.SetLeft(_popover, left);
        Canvas.SetTop(_popover, topSpace < 0 ? r.Bottom + 8 : r.Top - 50);
    }

    /// <summary>Note editor, anchored beside the annotation on its page.</summary>
    public void OpenNotePopup(string id)
    {
        // Opens an editor for the annotation's comment beside it on its page; closing other popups
        // first also saves a note that was open.
        var s = _s;
        var a = s?.Annots.FirstOrDefault(x => x.Id == id);
        if (s == null || a == null) return;
        var v = ViewFor(a);
        if (v == null) return;
        ClosePopups();

        var box = new TextBox { Text = a.Contents ?? "", AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
            Height = 110, VerticalContentAlignment = VerticalAlignment.Top, Padding = new Thickness(6), BorderThickness = new Thickness(0),
            IsReadOnly = s.ReadOnly };
        var header = new StackPanel();
        header.Children.Add(Ui.Text(a.Author ?? AnnotLabel(a.Type), 12.5, FontWeights.SemiBold));
        header.Children.Add(Ui.Text(a.Modified.ToString("yyyy-MM-dd HH:mm"), 11, null, Ui.Res("Muted")));
        var hdr = new DockPanel { Margin = new Thickness(10, 6, 4, 6) };
        var close = Ui.Tool("close", null, "Stäng", ClosePopups);
        // Deleting clears _notePopupCommit first so the text isn't saved on close, then selects
        // the annotation and removes it through DeleteSelected.
        var delete = Ui.Tool("trash", null, "Ta bort", () => { _notePopupCommit = null; ClosePopups(); s.SelectedAnnotId = a.Id; DeleteSelected(); });
        DockPanel.SetDock(close, Dock.Right); DockPanel.SetDock(delete, Dock.Right);
        hdr.Children.Add(close); hdr.Children.Add(delete);
        hdr.Children.Add(new Border { Width = 10, Height = 10, CornerRadius = new CornerRadius(5), Background = Ui.Brush(a.Color), Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center });
        hdr.Children.Add(header);
        var inner = new StackPanel();
        inner.Children.Add(new Border { Background = Ui.Res("Subtle"), BorderBrush = Ui.Res("Border"), BorderThickness = new Thickness(0, 0, 0, 1), Child = hdr });
        inner.Children.Add(box);
        var panel = new Border
        {
            Width = 270, Background = Ui.Res("Surface"), BorderBrush = Ui.Res("Border"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10), Child = inner,
            Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 18, ShadowDepth = 3, Opacity = 0.2 },
        };
        _notePopup = panel;
        void Commit()
        {
            string val = box.Text.Trim();
            // Nothing is committed when the trimmed text is unchanged or the session is read-only;
            // empty text sets the contents to null.
            if ((a.Contents ?? "") == val || s.ReadOnly) return;
            s.Commit(ChangeKind.Annots, () => { a.Contents = val.Length > 0 ? val : null; a.Modified = DateTime.Now; });
        }
        _notePopupCommit = Commit;
        box.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) { ClosePopups(); e.Handled = true; }
        };

        var r = AnnotViewRect(v, a);
        // Placed 10 dip right of the annotation; when the 270 dip panel would overflow the page it
        // goes 280 dip left of the annotation, at least 4 dip from the page edge.
        double x = r.Right + 10;
        if (x + 270 > v.Width) x = Math.Max(4, r.Left - 280);
        Canvas.SetLeft(panel, x);
        Canvas.SetTop(panel, Math.Max(4, r.Top));
        Panel.SetZIndex(panel, 60);
        v.Overlay.Children.Add(panel);
        // The toolbar is removed so it doesn't overlap the note popup.
        RemovePopover();
        // Focus waits for Loaded, once the box is in the visual tree.
        box.Loaded += (_, _) => box.Focus();
    }

    /// <summary>
    /// Display text for the empty preset; Apply maps it back to an empty string.
    /// </summary>
    private const string NoLabel = "(ingen text)";

    /// <summary>Editable label picker for redactions: preset labels plus free text.</summary>
    public static ComboBox LabelCombo(string? current, Action<string> onChange, double width = 160)
    {
        var combo = new ComboBox { IsEditable = true, Width = width, Height = 28,
            ToolTip = "Text i maskeringen (t.ex. Sekretess eller OSL-paragraf)",
            VerticalContentAlignment = VerticalAlignment.Center };
        foreach (var preset in Redaction.LabelPresets)
            combo.Items.Add(preset.Length == 0 ? NoLabel : preset);
        combo.Text = string.IsNullOrEmpty(current) ? NoLabel : current;
        // The value last reported, so a selection, a focus loss and an Enter in a row report one
        // change only.
        string last = combo.Text;
        void Apply()
        {
            string value = combo.Text == NoLabel ? "" : combo.Text;
            if (value == (last == NoLabel ? "" : last)) return;
            last = combo.Text;
            onChange(value);
        }
        combo.SelectionChanged += (_, _) =>
        {
            // Picking an item copies it into the editable text first, because Text is what Apply
            // reads.
            if (combo.SelectedItem is string item) { combo.Text = item; Apply(); }
        };
        combo.LostKeyboardFocus += (_, _) => Apply();
        combo.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter) { Apply(); e.Handled = true; }
        };
        return combo;
    }

    /// <summary>
    /// Types without an entry map to the empty string.
    /// </summary>
    public static string AnnotLabel(AnnotType t) => t switch
    {
        AnnotType.Highlight => "Markering", AnnotType.Underline => "Understrykning",
        AnnotType.StrikeOut => "Genomstrykning", AnnotType.Note => "Kommentar",
        AnnotType.FreeText => "Textruta", AnnotType.Ink => "Frihandsteckning", AnnotType.Rect => "Rektangel",
        AnnotType.Ellipse => "Ellips",  AnnotType.Line => "Linje",
        AnnotType.Redact => "Maskeringsmarkering", AnnotType.Stamp => "Stämpel", AnnotType.Signature => "Signatur",
        _ => "",
    };

    // ---- Free-text editing (WYSIWYG) ---------------------------------------

    /// <summary>In-place text box: what you type is what gets burned in, and what
    /// the viewer shows afterwards — no floating popup that can lie about its size.</summary>
    private void OpenFreeTextEditor(PageView v, Rect r, Annot? existing)
    {
        // An editor already open is committed first, so at most one inline editor exists at a
        // time.
        CommitEditor();
        double fontSize = existing?.FontSize ?? Options.FontSize;
        var col = existing?.Color ?? Options.Colors[Tool.FreeText];
        // Width is fixed to the box while height grows with the text from the box's height up;
        // CommitEditor keeps the larger height.
        var tb = new TextBox
        {
            Text = existing?.Contents ?? "",
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            Width = r.Width,
            MinHeight = r.Height,
            Height = double.NaN,
            FontFamily = new System.Windows.Media.FontFamily("Arial"),
            FontSize = Math.Max(1, fontSize * v.K),
            Foreground = Ui.Brush(col),
            Background = new SolidColorBrush(Color.FromArgb(235, 255, 255, 255)),
            BorderBrush = Ui.Res("Accent"),
            Padding = new Thickness(2 * v.K - 2, 2 * v.K - 2, 0, 0),
            VerticalContentAlignment = VerticalAlignment.Top,
        };
        _editor = tb;
        _editorPage = v;
        _editorRect = r;
        _editorAnnot = existing;
        Canvas.SetLeft(tb, r.Left);
        Canvas.SetTop(tb, r.Top);
        Panel.SetZIndex(tb, 70);
        v.Overlay.Children.Add(tb);
        tb.LostKeyboardFocus += (_, _) => CommitEditor();
        tb.PreviewKeyDown += (_, e) =>
        {
            // Escape discards a new box but commits an existing one, since cancel is false for it;
            // Ctrl+Enter commits, while plain Enter adds a line.
            if (e.Key == Key.Escape) { e.Handled = true; CommitEditor(cancel: _editorAnnot == null); }
            else if (e.Key == Key.Enter && (Keyboard.Modifiers & ModifierKeys.Control) != 0) { e.Handled = true; CommitEditor(); }
        };
        // Focus and select-all wait for Loaded, once the box is in the visual tree.
        tb.Loaded += (_, _) => { _editor?.Focus(); _editor?.SelectAll(); };
    }

    /// <summary>Ends the open text editor, writing its content into the document
    /// (or cancelling). Idempotent.</summary>
    private void CommitEditor(bool cancel = false)
    {
        if (_editor == null || _editorPage == null || _s == null) return;
        var tb = _editor;
        var v = _editorPage;
        var existing = _editorAnnot;
        // Fields are cleared before the box is removed: removing it drops keyboard focus,
        // LostKeyboardFocus calls back in here, and the cleared _editor makes that nested call
        // return at once.
        _editor = null; _editorPage = null; _editorAnnot = null;
        // Trailing spaces and newlines are dropped.
        string text = tb.Text.TrimEnd();
        // The editor's actual height wins when the text made it grow past the original box.
        double height = Math.Max(_editorRect.Height, tb.ActualHeight);
        v.Overlay.Children.Remove(tb);
        var s = _s;
        if (cancel) { RefreshAnnots(); return; }
        var rect = v.ToPdfRect(new Rect(_editorRect.Left, _editorRect.Top, _editorRect.Width, height));
        if (existing != null)
        {
            // Erasing an existing free text's contents deletes the annotation; unchanged text and
            // rectangle only redraw.
            if (text.Length == 0) s.Commit(ChangeKind.Annots, () => s.Annots.Remove(existing));
            else if (text != existing.Contents || rect != existing.Rect)
                s.Commit(ChangeKind.Annots, () => { existing.Contents = text; existing.Rect = rect; existing.Modified = DateTime.Now; });
            else RefreshAnnots();
            return;
        }
        // A new box left empty creates nothing.
        if (text.Length == 0) return;
        var a = NewAnnot(v, AnnotType.FreeText, Options.Colors[Tool.FreeText]);
        a.Rect = rect;
        a.FontSize = Options.FontSize;
        // Stores the page's current rotation, as signatures and stamps do, so the text draws
        // unrotated on this page.
        a.Rotation = (v.Geometry.PageRotation + v.Geometry.ExtraQuarterTurns * 90) % 360;
        a.Contents = text;
        s.Commit(ChangeKind.Annots, () => s.Annots.Add(a));
        // Switching to Select ends the free-text tool so the next press doesn't open another box.
        SetTool(Tool.Select);
        SelectAnnot(a.Id);
    }

    /// <summary>Re-open an existing free text for editing (double-click or Edit).</summary>
    public void EditFreeText(string id)
    {
        var a = _s?.Annots.FirstOrDefault(x => x.Id == id);
        if (a == null || a.Type != AnnotType.FreeText) return;
        var v = ViewFor(a);
        if (v == null) return;
        ClosePopups();
        // The editor opens over the annotation's current view rectangle.
        var r = v.ToViewRect(a.Rect);
        OpenFreeTextEditor(v, r, a);
    }

    // ---- Keys ----------------------------------------------------------------

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // While the inline editor or a popover text box has keyboard focus, its
        // keys (Space, arrows, Delete, Escape…) belong to the textbox — don't steal
        // them as tool shortcuts.
        if (_editor != null || (_notePopup != null && Keyboard.FocusedElement is TextBox)) return;
        // Delete removes the selected annotation, Ctrl+C copies selected text and PageUp or
        // PageDown step a page, or a spread in two-page layout; other keys go to the ScrollViewer.
        if (e.Key == Key.Delete && _s?.SelectedAnnotId != null) { DeleteSelected(); e.Handled = true; return; }
        if (e.Key == Key.C && (Keyboard.Modifiers & ModifierKeys.Control) != 0 && HasTextSelection) { CopySelection(); e.Handled = true; return; }
        if (e.Key == Key.PageDown) { StepPage(1); e.Handled = true; return; }
        if (e.Key == Key.PageUp) { StepPage(-1); e.Handled = true; return; }
        base.OnKeyDown(e);
    }

    // ---- Helpers ------------------------------------------------------------

    // Ramer–Douglas–Peucker.
    private static List<Point> Simplify(List<Point> pts, double eps)
    {
        // Keeps the first and last points and, with an explicit stack instead of recursion, marks
        // for each span the point farthest from its chord when that distance exceeds eps, then
        // splits the span there. Two points or fewer are returned unchanged.
        if (pts.Count <= 2) return pts;
        var keep = new bool[pts.Count];
        keep[0] = keep[^1] = true;
        var stack = new Stack<(int, int)>();
        stack.Push((0, pts.Count - 1));
        while (stack.Count > 0)
        {
            var (i, j) = stack.Pop();
            double maxD = 0; int idx = -1;
            var a = pts[i]; var b = pts[j];
            double segLen = (b - a).Length;
            for (int k = i + 1; k < j; k++)
            {
                var p = pts[k];
                // Perpendicular distance from the line through a and b, the cross product divided
                // by the chord length; with coincident ends it falls back to the distance from a.
                double d = segLen < 1e-9 ? (p - a).Length
                    : Math.Abs((b.X - a.X) * (a.Y - p.Y) - (a.X - p.X) * (b.Y - a.Y)) / segLen;
                if (d > maxD) { maxD = d; idx = k; }
            }
            if (maxD > eps && idx > 0)
            {
                keep[idx] = true;
                stack.Push((i, idx));
                stack.Push((idx, j));
            }
        }
        // Kept points come out in their original order.
        return pts.Where((_, i) => keep[i]).ToList();
    }

    /// <summary>Render a page for print/export at <paramref name="dpi"/>, capped so the
    /// bitmap stays under ~60 MB even for large pages (prevents OOM on long documents).</summary>
    public static (byte[] bgra, int w, int h) RenderForOutput(DocumentSession s, PageEntry e, double dpi, bool print)
    {
        var geo = s.Geometry(e);
        // The scale is dpi / 72 pixels per point, lowered when needed so width × height stays at
        // most 40 × 1024 × 1024 ≈ 41.9 M pixels. An A4 page (595 × 842 pt) at 300 dpi gives k ≈
        // 4.17 and 2479 × 3508 ≈ 8.7 M pixels, well under the cap.
        double k = Math.Min(dpi / 72.0, Math.Sqrt(40.0 * 1024 * 1024 / (geo.Width * geo.Height)));
        int w = Math.Max(1, (int)Math.Round(geo.Width * k)), h = Math.Max(1, (int)Math.Round(geo.Height * k));
        return (s.RenderPage(e, w, h, print), w, h);
    }

    /// <summary>
    /// Tools that build markup from a text selection; in OnPageDown they start a text drag on text
    /// and an area drag elsewhere.
    /// </summary>
    private static readonly Tool[] MarkupTools = { Tool.Highlight, Tool.Underline, Tool.StrikeOut, Tool.RedactText };
}
