/*
 * Adds two overlay layers to a caller-supplied Grid and drives them: a bottom-right stack of
 * transient notification cards and a dimmed, centred progress card. Toast builds one card per
 * call, fades it in, and removes it when its close button, its optional action button or a timer
 * fires. Busy shows the progress card and returns a BusyHandle. All handles share the _busyDepth
 * counter, so the card stays up until every issued handle is disposed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using PdfStudio.App.Services;

namespace PdfStudio.App.Controls;

/// <summary>Toast stack and blocking busy overlay.</summary>
public sealed class Feedback
{
    /// <summary>
    /// Holds one Border per live toast; cards are appended, so with bottom alignment the newest
    /// sits lowest and older ones move up.
    /// </summary>
    private readonly StackPanel _toasts;
    private readonly Grid _busy;
    private readonly TextBlock _busyText;
    private readonly ProgressBar _busyBar;
    /// <summary>
    /// Number of BusyHandles issued and not yet disposed; the overlay collapses only when this
    /// returns to zero.
    /// </summary>
    private int _busyDepth;

    public Feedback(Grid host)
    {
        _toasts = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 18, 40), MaxWidth = 460,
        };
        // Z-index 100 keeps toasts above the busy overlay (90), so they stay visible and clickable
        // while it is up. Spanning 10 rows and columns stretches both layers over a host with up
        // to that many, instead of only cell 0,0.
        Panel.SetZIndex(_toasts, 100);
        Grid.SetRowSpan(_toasts, 10); Grid.SetColumnSpan(_toasts, 10);
        host.Children.Add(_toasts);

        _busyText = new TextBlock { TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 10), MaxWidth = 360 };
        // The range is 0 to 1, so values passed to Update are fractions: 0.25 fills a quarter of
        // the bar.
        _busyBar = new ProgressBar { Height = 5, Width = 280, Minimum = 0, Maximum = 1, IsIndeterminate = true, Foreground = Ui.Res("Accent") };
        var box = new Border
        {
            Style = Ui.Style("Card"), Padding = new Thickness(28, 22, 28, 22),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            Child = new StackPanel { Children = { _busyText, _busyBar } },
            Effect = new DropShadowEffect { BlurRadius = 24, ShadowDepth = 4, Opacity = 0.18 },
        };
        // The translucent background (alpha 40 of 255) dims the content. Because it is a visible,
        // non-null brush, it also takes mouse hits that would otherwise reach controls underneath.
        _busy = new Grid
        {
            Background = new SolidColorBrush(Color.FromArgb(40, 16, 24, 40)),
            Visibility = Visibility.Collapsed,
            Children = { box },
        };
        Panel.SetZIndex(_busy, 90);
        Grid.SetRowSpan(_busy, 10); Grid.SetColumnSpan(_busy, 10);
        host.Children.Add(_busy);
    }

    public void Toast(string message, ToastKind kind = ToastKind.Info,
        (string Label, Action Action)? action = null, int seconds = 0)
    {
        // Info, and any other value, falls through to the Accent brush with the info icon.
        var (colorKey, icon) = kind switch
        {
            ToastKind.Success => ("Success", "check"),
            ToastKind.Error => ("Danger", "alert"),
            ToastKind.Warning => ("Warn", "alert"),
            _ => ("Accent", "info"),
        };
        // Children dock in insertion order: close goes rightmost, then the action button to its
        // left, then the icon on the left. The message, added last, fills what remains.
        var content = new DockPanel { LastChildFill = true };
        var close = new Button { Style = Ui.Style("ToolButton"), Content = Icons.Get("close", 13), MinWidth = 26, Height = 26, Padding = new Thickness(0) };
        DockPanel.SetDock(close, Dock.Right);
        content.Children.Add(close);
        if (action is { } act)
        {
            // This is created with a no-op handler, and the real callback is attached below.
            // Because that handler is added before the removal one, the action runs first and then
            // the toast closes.
            var btn = Ui.Button(act.Label, () => { }, style: "link");
            btn.Height = 26;
            DockPanel.SetDock(btn, Dock.Right);
            content.Children.Add(btn);
            btn.Click += (_, _) => act.Action();
        }
        var iconHost = new ContentControl { Content = Icons.Get(icon, 18, Ui.Res(colorKey)), Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Top };
        DockPanel.SetDock(iconHost, Dock.Left);
        content.Children.Add(iconHost);
        content.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center });

        var border = new Border
        {
            Background = Ui.Res("Surface"), BorderBrush = Ui.Res("Border"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10), Padding = new Thickness(12, 10, 6, 10), Margin = new Thickness(0, 8, 0, 0),
            Child = new Border
            {
                BorderBrush = Ui.Res(colorKey), BorderThickness = new Thickness(3, 0, 0, 0), Padding = new Thickness(10, 0, 0, 0),
                Child = content,
            },
            Effect = new DropShadowEffect { BlurRadius = 18, ShadowDepth = 3, Opacity = 0.16 },
            Opacity = 0,
        };
        _toasts.Children.Add(border);
        border.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(180)));

        void Remove() => _toasts.Children.Remove(border);
        close.Click += (_, _) => Remove();
        // Hooks removal to every button in content except close, which here is only the action
        // button.
        if (action is not null)
            content.Children.OfType<Button>().Where(b => b != close).ToList()
                .ForEach(b => b.Click += (_, _) => Remove());

        // An explicit positive seconds wins; otherwise errors last 9 s and other kinds 5 s. For
        // example, Toast(msg, ToastKind.Error) shows for 9 s, while seconds: 3 gives 3 s for any
        // kind.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(seconds > 0 ? seconds : kind == ToastKind.Error ? 9 : 5) };
        timer.Tick += (_, _) => { timer.Stop(); Remove(); };
        timer.Start();
    }

    public sealed class BusyHandle : IDisposable
    {
        private readonly Feedback _owner;
        /// <summary>
        /// Set on the first Dispose, so repeated calls decrement the shared depth only once.
        /// </summary>
        private bool _done;
        public BusyHandle(Feedback owner) => _owner = owner;

        /// <summary>
        /// Progress switches the bar to determinate and stays so until the next Busy call resets
        /// it.
        /// </summary>
        public void Update(string message, double? progress = null)
        {
            _owner._busyText.Text = Loc.T(message);
            if (progress is { } p) { _owner._busyBar.IsIndeterminate = false; _owner._busyBar.Value = p; }
        }

        public void Dispose()
        {
            if (_done) return;
            _done = true;
            _owner._busyDepth--;
            // Only the last disposal hides the overlay: Busy A (depth 1), Busy B (2), B disposed
            // (1, still visible), A disposed (0, collapsed).
            if (_owner._busyDepth <= 0)
            {
                _owner._busyDepth = 0;
                _owner._busy.Visibility = Visibility.Collapsed;
            }
        }
    }

    public BusyHandle Busy(string message)
    {
        // Each call overwrites the message, so the text shows the latest caller; disposing an
        // inner handle does not restore an outer message.
        _busyDepth++;
        _busyText.Text = Loc.T(message);
        _busyBar.IsIndeterminate = true;
        _busy.Visibility = Visibility.Visible;
        return new BusyHandle(this);
    }
}
