/*
 * Helper members for the main window: they build context-menu items, toolbar toggles, tab and
 * sidebar buttons, watermark swatches and PDF-printer controls, and they wire the page box,
 * bookmarks and file drag-over to the viewer. Many handlers change viewer, session or settings
 * state and then rebuild a bar or panel (RenderSubBar, RenderSidebar, Rerender, RefreshPrinter),
 * so the UI is always redrawn from the new state. The self-test helpers log PASS/FAIL lines, wait
 * for the dispatcher to go idle, save PNG screenshots of Root and add sample annotations to a
 * session.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using PdfStudio.App.Controls;
using PdfStudio.Core;
using PdfStudio.Core.Pdfium;
using PdfStudio.Core.Services;

namespace PdfStudio.App;

/// <summary>Huvudfönstret.</summary>
public partial class MainWindow : Window
{
    // ---------- släpp filer ----------
    private static void OnFileDragOver(object sender, DragEventArgs e)
    {
        // Only file drops get the copy cursor; any other data shows the no-drop cursor, and
        // marking the event handled stops it routing further.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    // ---------- menyer ----------
    private static void AddMenuItem(ContextMenu menu, string header, Action run, bool enabled = true, string? gesture = null)
    {
        // A null gesture becomes an empty string, so the item shows no shortcut text.
        var item = new MenuItem { Header = header, IsEnabled = enabled, InputGestureText = gesture ?? "" };
        item.Click += (_, _) => run();
        menu.Items.Add(item);
    }

    private void AddZoomMenuItem(ContextMenu menu, string header, Action run)
    {
        var item = new MenuItem { Header = header };
        item.Click += (_, _) =>
        {
            run();
            // The sub-bar is rebuilt only after the zoom action has run, so it is built from the
            // zoom state that the action left.
            RenderSubBar();
        };
        menu.Items.Add(item);
    }

    private static void AddViewMenuItem(ContextMenu menu, string header, string icon, bool check, Action run, string? gesture = null)
    {
        var item = new MenuItem
        {
            Header = header,
            Icon = Icons.Get(icon, 16, null),
            IsChecked = check,
            InputGestureText = gesture ?? "",
        };
        item.Click += (_, _) => run();
        menu.Items.Add(item);
    }

    private void ToggleDarkPages()
    {
        _viewer.Options.DarkPages = !_viewer.Options.DarkPages;
        // The new value is copied to Settings and saved before rerendering, so it persists across
        // restarts; the rerender is needed because page rendering reads this option.
        Settings.DarkPages = _viewer.Options.DarkPages;
        Settings.Save();
        _viewer.Rerender();
    }

    // ---------- verktygsrad ----------
    /// <summary>Verktygsknapp; i skrivskyddat läge går bara markering och hand att välja.</summary>
    private ToggleButton ToolToggle(Tool current, bool readOnly, Tool t, string icon, string label, string tip)
        => Ui.Toggle(icon, label, tip, current == t, () => _viewer.SetTool(t), !readOnly || t is Tool.Select or Tool.Hand);

    // Sid- och zoomfält.
    private void WirePageBox()
    {
        // Selecting all on focus lets a typed number replace the current one.
        _pageBox.GotKeyboardFocus += (_, _) => _pageBox.SelectAll();
        _pageBox.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter) return;
            // The box is 1-based and ScrollToPage takes a 0-based index, so typing 3 scrolls to
            // index 2; text that does not parse is ignored and the key stays unhandled.
            if (int.TryParse(_pageBox.Text, out var p))
            {
                _viewer.ScrollToPage(p - 1);
                _viewer.Focus();
                e.Handled = true;
            }
        };
    }

    private void Viewer_FitPage() { _viewer.SetZoomMode(ZoomMode.FitPage); RenderSubBar(); }

    private void Viewer_FitWidth() { _viewer.SetZoomMode(ZoomMode.FitWidth); RenderSubBar(); }

    private void OrganizerSliderReleased(Slider slider)
    {
        // The width is kept in a field as well as applied, so later organizer builds can reuse it.
        _organizerWidth = slider.Value;
        _organizer.SetThumbWidth(_organizerWidth);
    }

    // ---------- flikar ----------
    private void TabHeaderMouseUp(DocumentSession s, MouseButtonEventArgs e)
    {
        // A middle-click closes the tab; the returned task is discarded, so the close runs without
        // this handler waiting for it.
        if (e.ChangedButton == MouseButton.Middle)
            _ = CloseSessionAsync(s);
    }

    private void TabHeaderMouseDown(DocumentSession s, Button close, MouseButtonEventArgs e)
    {
        // Presses that start inside the close button do not activate the tab, so closing a
        // background tab does not switch to it first.
        if (e.OriginalSource is DependencyObject source && IsInside(source, close)) return;
        Activate(s);
    }

    /// <summary>
    /// Paths are compared case-insensitively, and a session without a file path never matches.
    /// </summary>
    private static bool HasPath(DocumentSession x, string p)
        => x.FilePath != null && string.Equals(x.FilePath, p, StringComparison.OrdinalIgnoreCase);

    // ---------- sidofält ----------
    private void GoToBookmark(DocumentSession s, object? o)
    {
        // Only tree items tagged with a bookmark that has a page index of zero or more are acted
        // on.
        if (o is not TreeViewItem { Tag: Bookmark bm } || bm.PageIndex < 0) return;
        // The bookmark's index refers to a page of the primary source, but the viewer scrolls by
        // position in s.Pages, so the matching entry is looked up; if source page 4 now sits first
        // in the list, the viewer scrolls to position 0.
        var entry = s.Pages.FirstOrDefault(p => p.Src == s.Primary && p.Index == bm.PageIndex);
        if (entry != null)
        {
            _viewer.ScrollToPage(s.Pages.IndexOf(entry));
            return;
        }
        // No entry matches when that page is no longer in the session's page list, so the user
        // gets an info toast.
        _feedback.Toast("Sidan som bokmärket pekar på finns inte längre i dokumentet.", ToastKind.Info, null, 0);
    }

    private Button SidebarTab(DocumentSession s, string tab, string label, string icon, string key, string tip)
    {
        // The button is active when the current tab equals its key; active buttons get an accent
        // underline and colour and a semibold label.
        bool active = tab == key;
        var button = new Button
        {
            Style = Ui.Style("ToolButton"),
            Height = 34,
            Padding = new Thickness(7, 0, 7, 0),
            BorderThickness = new Thickness(0, 0, 0, 2),
            BorderBrush = active ? Ui.Res("Accent") : Brushes.Transparent,
            Foreground = active ? Ui.Res("Accent") : Ui.Res("Muted"),
            ToolTip = tip,
        };
        var content = new StackPanel { Orientation = Orientation.Horizontal };
        content.Children.Add(Icons.Get(icon, 15, null));
        content.Children.Add(new TextBlock
        {
            Text = label,
            Margin = new Thickness(5, 0, 0, 0),
            FontWeight = active ? FontWeights.SemiBold : FontWeights.Normal,
            FontSize = 12.5,
        });
        button.Content = content;
        button.Click += (_, _) =>
        {
            // The chosen tab is stored per session, and the sidebar is rebuilt so every tab button
            // is recreated with the new active state.
            _sideTab[s] = key;
            RenderSidebar();
        };
        return button;
    }

    private static void RenderWatermarkColors(StackPanel colors, Decorations d)
    {
        colors.Children.Clear();
        foreach (var c in Decorations.WatermarkColors)
        {
            // A swatch is marked selected by comparing hex strings; clicking it sets the colour
            // and rebuilds the whole row, so only the new swatch shows as selected.
            colors.Children.Add(Ui.Swatch(c, d.WatermarkColor.ToHex() == c.ToHex(), () =>
            {
                d.WatermarkColor = c;
                RenderWatermarkColors(colors, d);
            }));
        }
    }

    // ---------- inställningar: PDF-skrivaren ----------
    private void RefreshPrinter(CheckBox agent, StackPanel printerButtons, TextBlock printerStatus)
    {
        // The returned status decides which single button is shown, after the old buttons are
        // cleared.
        var status = PrinterSetup.GetStatus();
        printerButtons.Children.Clear();
        if (!status.Supported)
        {
            printerStatus.Text = "PDF-skrivaren finns bara i Windows.";
            return;
        }
        // A printer that is installed but reports OtherPort does not take this branch; it falls
        // through to the install button and the reinstall message.
        if (status.Installed && !status.OtherPort)
        {
            printerStatus.Text = "Skrivaren PdfStudio är installerad.";
            printerButtons.Children.Add(Ui.Button("Ta bort skrivaren", async () =>
            {
                printerStatus.Text = "Väntar på Windows (godkänn i dialogrutan)…";
                // The system dialog is waited for off the UI thread, so the text shows and the
                // window stays responsive; the buttons wait with it.
                printerButtons.IsEnabled = false;
                var r = await Task.Run(PrinterSetup.Uninstall);
                printerButtons.IsEnabled = true;
                // When the user cancels the system dialog, no toast is shown; the status is simply
                // refreshed.
                if (r.Ok)
                {
                    App.Current.SetPrinterAgent(false);
                    agent.IsChecked = false;
                }
                else if (!r.Cancelled)
                {
                    _feedback.Toast("Det gick inte att ta bort skrivaren: " + r.Message, ToastKind.Error, null, 0);
                }
                // The controls are rebuilt whatever the outcome, so the button offered always
                // matches the new printer status.
                RefreshPrinter(agent, printerButtons, printerStatus);
            }, "Btn", "trash"));
            return;
        }
        printerStatus.Text = status.Installed
            ? "Skrivaren är installerad för en annan användare. Installera om den för att använda den här."
            : "Skrivaren PdfStudio är inte installerad.";
        printerButtons.Children.Add(Ui.Button("Installera skrivaren…", async () =>
        {
            printerStatus.Text = "Väntar på Windows (godkänn i dialogrutan)…";
            printerButtons.IsEnabled = false;
            var r = await Task.Run(PrinterSetup.Install);
            printerButtons.IsEnabled = true;
            if (r.Ok)
            {
                // After a successful install, the printer agent is enabled, the spool watcher is
                // started and the checkbox is updated to match.
                App.Current.SetPrinterAgent(true);
                App.Current.StartSpoolWatcher();
                agent.IsChecked = true;
                _feedback.Toast("Skrivaren PdfStudio är installerad. Välj den när du skriver ut från valfritt program.", ToastKind.Success, null, 9);
            }
            else if (!r.Cancelled)
            {
                _feedback.Toast("Det gick inte att installera skrivaren: " + r.Message, ToastKind.Error, null, 0);
            }
            RefreshPrinter(agent, printerButtons, printerStatus);
        }, "primary", "print"));
    }

    private static TextBlock SectionLabel(string t, ref bool firstSection)
    {
        var label = new TextBlock { Text = t.ToUpperInvariant(), Style = Ui.Style("SectionLabel") };
        // Only the first label built with the flag set gets the tighter top margin; every call
        // clears the flag, so later labels keep the style's margin.
        if (firstSection)
            label.Margin = new Thickness(0, 2, 0, 10);
        firstSection = false;
        return label;
    }

    // ---------- självtest ----------
    private static void Check(List<string> log, ref int failed, string name, bool ok, string detail = "")
    {
        // A line reads like "FAIL name – detail"; the count is raised only for failures.
        log.Add((ok ? "PASS" : "FAIL") + " " + name + (detail.Length > 0 ? " – " + detail : ""));
        if (!ok) failed++;
    }

    private async Task SelfTestWait(int ms = 600)
    {
        await Task.Delay(ms);
        // After the delay, awaiting an ApplicationIdle dispatch lets pending layout and rendering
        // finish before the test continues.
        await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
    }

    private void Shot(string outDir, string name)
    {
        // UpdateLayout runs first so ActualWidth and ActualHeight are current; sizes are rounded
        // up and clamped to at least 1, so a width of 0 gives a 1-pixel bitmap.
        UpdateLayout();
        int w = (int)Math.Ceiling(Root.ActualWidth);
        int h = (int)Math.Ceiling(Root.ActualHeight);
        var bmp = new RenderTargetBitmap(Math.Max(1, w), Math.Max(1, h), 96, 96, PixelFormats.Pbgra32);
        // The background brush is drawn first so areas where Root draws nothing are not
        // transparent in the PNG.
        var background = new DrawingVisual();
        using (var dc = background.RenderOpen())
            dc.DrawRectangle(Ui.Res("Bg"), null, new Rect(0, 0, w, h));
        bmp.Render(background);
        bmp.Render(Root);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bmp));
        // File.Create overwrites any existing file with the same name in outDir.
        using var file = File.Create(Path.Combine(outDir, name + ".png"));
        encoder.Save(file);
    }

    private static void AddTestAnnotations(DocumentSession s, string p1, SearchHit hit)
    {
        // The highlight quads come from the search hit's rectangles, so the highlight covers the
        // found text; the other annotations use fixed page coordinates.
        s.Annots.Add(new Annot { PageId = p1, Type = AnnotType.Highlight, Color = Rgb.Yellow, Author = "Test", Quads = hit.Rects.Select(Quad.FromRect).ToList() });
        s.Annots.Add(new Annot { PageId = p1, Type = AnnotType.Note, Color = new Rgb(1, 0.82, 0.25), Rect = new PdfRect(520, 700, 542, 722), Contents = "Kontrollera uppgifterna", Author = "Test" });
        s.Annots.Add(new Annot { PageId = p1, Type = AnnotType.FreeText, Color = Rgb.Red, Rect = new PdfRect(330, 790, 560, 815), Contents = "Granskad", FontSize = 14 });
        s.Annots.Add(new Annot
        {
            PageId = p1,
            Type = AnnotType.Ink,
            Color = new Rgb(0.12, 0.35, 0.9),
            Paths = new List<double[]> { new double[] { 320, 560, 350, 580, 380, 560, 410, 580 } },
            Width = 2,
        });
    }
}
