/*
 * Builds and runs modal dialogs. Show creates a themed window with a header, a scrolling body and
 * a footer of buttons, then blocks in ShowDialog until the window closes. Each button's click
 * handler stores that button's value in a local captured by its closure and closes the window;
 * Escape or closing the window leaves the cancel value in place. When the window loads, focus goes
 * to the first text input in the body, or else to the default button, and the optional Shown hook
 * is queued. Info, Confirm and Prompt call Show with fixed button sets and translate its result.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using PdfStudio.App.Controls;

namespace PdfStudio.App.Dialogs;

/// <summary>
/// Modal chrome used for every dialog, confirm, prompt and message box in the app. Styled by the
/// active theme via BaseWindow and a panel-colored footer; nothing here hardcodes a color.
/// </summary>
public static class Dialog
{
    /// <summary>
    /// Hook invoked once a dialog has opened and the dispatcher has gone idle.
    /// </summary>
    internal static Action<Window>? Shown;

    public static T? Show<T>(Window? owner, string title, object body,
        IReadOnlyList<DialogButton<T>> buttons, T cancelValue = default!, double width = 480,
        string? icon = null)
    {
        var win = new Window
        {
            Title = title,
            Owner = owner,
            Width = width,
            SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = owner == null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
            ShowInTaskbar = owner == null,
            Style = Ui.Style("BaseWindow"),
            Background = Ui.Res("Surface"),
            MaxHeight = SystemParameters.WorkArea.Height - 60,
        };
        // Captured by every button closure; stays cancelValue unless a button's click succeeds
        // before the window closes.
        T result = cancelValue;

        var header = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(28, 22, 28, 12) };
        if (icon != null)
            header.Children.Add(new ContentControl { Content = Icons.Get(icon, 20, Ui.Res("Accent")), Margin = new Thickness(0, 0, 10, 0) });
        header.Children.Add(Ui.Text(title, 17, FontWeights.SemiBold, wrap: TextWrapping.NoWrap));

        // A string body becomes a wrapping TextBlock; any other object is placed in the window as
        // given.
        object content = body is string s
            ? new TextBlock { Text = s, TextWrapping = TextWrapping.Wrap, LineHeight = 21 }
            : body;

        // Body scrolls independently of the header and buttons so a long message can't push
        // the action row off-screen.
        var scroll = new ScrollViewer
        {
            Content = new Border
            {
                Padding = new Thickness(28, 4, 28, 22),
                Child = content as UIElement ?? new ContentControl { Content = content },
            },
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(24, 14, 24, 16),
        };
        Button? primary = null;
        foreach (var b in buttons)
        {
            var captured = b;
            var btn = Ui.Button(captured.Label, () =>
            {
                // A Validate that returns false keeps the dialog open and leaves result unchanged,
                // so the caller can reject bad input in place.
                if (captured.Validate != null && !captured.Validate())
                    return;
                result = captured.Value;
                // Setting DialogResult on a window shown with ShowDialog closes it, which lets
                // ShowDialog return and Show return result.
                win.DialogResult = true;
            }, captured.Kind);
            btn.Margin = new Thickness(8, 0, 0, 0);
            btn.MinWidth = 90;
            // Both kinds become IsDefault so Enter activates them; if several buttons qualify,
            // primary ends up as the last one, and that is the one focused on load.
            if (captured.Kind is "primary" or "danger")
            {
                primary = btn;
                btn.IsDefault = true;
            }
            actions.Children.Add(btn);
        }

        var footer = new Border
        {
            Background = Ui.Res("Subtle"),
            BorderBrush = Ui.Res("Border"),
            BorderThickness = new Thickness(0, 1, 0, 0),
            Child = actions,
        };

        var root = new DockPanel();
        DockPanel.SetDock(header, Dock.Top);
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(header);
        root.Children.Add(footer);
        // Last child gets whatever's left, so the scroller takes the remainder — between the
        // fixed-height header and footer above — and only grows when the body overflows.
        root.Children.Add(scroll);
        win.Content = root;

        // Preview handling catches Escape before the focused child control can consume it; result
        // keeps cancelValue.
        win.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                win.DialogResult = false;
                e.Handled = true;
            }
        };

        // Focus the first text input so typing works without clicking (prompt / save name).
        win.Loaded += (_, _) =>
        {
            // For a string body the content is a TextBlock with no input, so focus falls through
            // to the default button if there is one.
            if (FindFirstInput(content as DependencyObject) is { } input)
                input.Focus();
            else
                primary?.Focus();
            if (Shown is { } hook)
                win.Dispatcher.BeginInvoke(new Action(() => hook(win)), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        };

        win.ShowDialog();
        return result;
    }

    /// <summary>
    /// Depth-first search of the logical tree in child order, returning the first TextBox or
    /// PasswordBox found, or null when root is null or none exists.
    /// </summary>
    internal static Control? FindFirstInput(DependencyObject? root)
    {
        if (root == null) return null;
        if (root is TextBox or PasswordBox) return (Control)root;
        foreach (var c in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
        {
            if (FindFirstInput(c) is { } child) return child;
        }
        return null;
    }

    public static void Info(Window? owner, string title, string text, string icon = "info") =>
        Show(owner, title, text, new[] { new DialogButton<bool>("OK", true, "primary") }, false, icon: icon);

    /// <summary>
    /// Returns true only when the ok button is clicked; Cancel, Escape or closing the window give
    /// false.
    /// </summary>
    public static bool Confirm(Window? owner, string title, string text, string ok, string kind = "primary", string icon = "alert") =>
        Show(owner, title, text,
            new[] { new DialogButton<bool>("Avbryt", false, "Btn"), new DialogButton<bool>(ok, true, kind) },
            false, icon: icon);

    /// <summary>OK returns the entered string (possibly empty); Cancel returns null.</summary>
    public static string? Prompt(Window? owner, string title, string text, string initial = "", bool password = false)
    {
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) });
        // The initial text is applied only to a TextBox; a PasswordBox always starts empty.
        Control input = password
            ? new PasswordBox { Height = 34, Padding = new Thickness(8, 6, 8, 6) }
            : new TextBox { Text = initial };
        panel.Children.Add(input);

        var ok = Show(owner, title, panel,
            new[] { new DialogButton<bool>("Avbryt", false, "Btn"), new DialogButton<bool>("OK", true, "primary") }, false);
        if (!ok) return null;
        // Reading after ShowDialog returns works because the controls still hold what was typed; a
        // password prompt returns the PasswordBox contents.
        return input is PasswordBox pb ? pb.Password : ((TextBox)input).Text;
    }
}
