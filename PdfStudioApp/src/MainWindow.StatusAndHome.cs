/*
 * Builds two parts of the main window from scratch on each call: the status bar, whose left and
 * right panels are cleared and refilled from S and the viewer's page and zoom, and the home
 * screen, whose whole element tree is rebuilt and assigned to _home. Home-screen actions that
 * change Settings (hiding the banner, clearing or pruning the recent list) save the settings and
 * then call BuildHome again so the screen shows the change. Cards and recent-file rows start async
 * open, create and export methods without awaiting their tasks.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using PdfStudio.App.Controls;
using PdfStudio.Core;
using PdfStudio.Core.Services;

namespace PdfStudio.App;

/// <summary>Applikationens huvudfönster: statusfältet och hemskärmen.</summary>
public partial class MainWindow : Window
{
    // ---------- Statusfält ----------

    private void RenderStatus()
    {
        // Both panels are emptied first because every call rebuilds the status bar completely;
        // without this, texts and chips would pile up.
        StatusLeft.Children.Clear();
        StatusRight.Children.Clear();
        if (S is null)
        {
            StatusLeft.Children.Add(Ui.Text("PdfStudio " + typeof(MainWindow).Assembly.GetName().Version?.ToString(3), 12, foreground: Ui.Res("Muted")));
            return;
        }
        // Shows the file path when there is one; otherwise the name, with the not-yet-saved note
        // added only when SuggestedPath is set.
        StatusLeft.Children.Add(Ui.Text(S.FilePath ?? (S.SuggestedPath is not null ? S.Name + " – inte sparad ännu" : S.Name), 12, foreground: Ui.Res("Muted")));
        // Each condition adds its chip independently, so a read-only, protected document with
        // pending redactions shows all three chips in this order.
        if (S.ReadOnly)
            StatusLeft.Children.Add(Chip("Skyddat dokument – endast läsning", "WarnSoft", "Warn"));
        if (S.Protection is not null)
            StatusLeft.Children.Add(Chip("Lösenordsskyddad", "AccentSoft", "Accent"));
        // Zero adds no chip; a count of 3 reads "3 väntande maskeringar".
        if (S.RedactionCount > 0)
            StatusLeft.Children.Add(Chip(S.RedactionCount + " väntande maskeringar", "DangerSoft", "Danger"));

        // CurrentPage is zero-based, hence the +1; Zoom is a factor, so 1.25 shows as 125 %, and
        // Math.Round rounds halves to even, so 0.625 shows as 62 %.
        StatusRight.Children.Add(Ui.Text($"Sida {_viewer.CurrentPage + 1} av {S.Pages.Count}     {Math.Round(_viewer.Zoom * 100)} %", 12, foreground: Ui.Res("Muted")));
    }

    /// <summary>
    /// bg and fg are keys passed to Ui.Res, not brushes; the left margin spaces consecutive chips.
    /// </summary>
    private static Border Chip(string text, string bg, string fg) => new()
    {
        Background = Ui.Res(bg), CornerRadius = new CornerRadius(9), Padding = new Thickness(8, 1, 8, 1),
        Margin = new Thickness(12, 0, 0, 0), Child = Ui.Text(text, 11.5, FontWeights.SemiBold, Ui.Res(fg)),
    };

    // ---------- Hemskärm ----------

    private void BuildHome()
    {
        // The width is capped at 920, and every section below is appended to this panel in display
        // order.
        StackPanel content = new() { MaxWidth = 920, Margin = new Thickness(32, 40, 32, 40) };

        // The banner appears only when the app is reported as not the default and the user has not
        // turned the banner off.
        if (_defaultState == DefaultAppState.NotDefault && Settings.ShowDefaultAppBanner)
        {
            DockPanel banner = new();
            // Saves the opt-out and rebuilds, so the rebuilt screen has no banner.
            Button never = Ui.Button("Visa inte igen", () => { Settings.ShowDefaultAppBanner = false; Settings.Save(); BuildHome(); }, "link");
            // Both buttons dock right in insertion order, so never ends up rightmost with set to
            // its left, and the text panel added last fills the remaining space.
            DockPanel.SetDock(never, Dock.Right);
            Button set = Ui.Button("Gör till standard", MakeDefault, "primary");
            DockPanel.SetDock(set, Dock.Right);
            banner.Children.Add(never);
            banner.Children.Add(set);
            banner.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center }
                .With(s => { s.Children.Add(Icons.Get("star", 18, Ui.Res("Accent"))); s.Children.Add(Ui.Text("  PdfStudio är inte standardprogram för PDF-filer.", 13.5)); }));
            content.Children.Add(new Border { Background = Ui.Res("AccentSoft"), CornerRadius = new CornerRadius(10), Padding = new Thickness(14, 8, 8, 8), Margin = new Thickness(0, 0, 0, 24), Child = banner });
        }

        Image logo = new() { Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Assets/icon.png")), Width = 60, Height = 60, Margin = new Thickness(0, 0, 18, 0) };
        StackPanel header = new StackPanel() { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 26) }
            .With(s => s.Children.Add(logo));
        header.Children.Add(new StackPanel { VerticalAlignment = VerticalAlignment.Center }.With(s =>
        {
            s.Children.Add(Ui.Text("Välkommen till PdfStudio", 26, FontWeights.SemiBold));
            s.Children.Add(new TextBlock { Text = "Öppna en PDF, skapa PDF från Word- och OpenDocument-filer, markera och maskera känslig information.", Foreground = Ui.Res("Muted"), FontSize = 14, TextWrapping = TextWrapping.Wrap, MaxWidth = 640, Margin = new Thickness(0, 4, 0, 0) });
        }));
        content.Children.Add(header);

        // Eight cards in four columns give two rows; the negative side margins cancel each card's
        // 7-unit horizontal margin so the outer cards line up with the content edges.
        UniformGrid grid = new() { Columns = 4, Margin = new Thickness(-7, 0, -7, 14) };
        grid.Children.Add(HomeCard("open", "Öppna PDF", "Visa, kommentera och redigera", () => OpenDialogAsync(), primary: true));
        grid.Children.Add(HomeCard("fileWord", "Skapa PDF", "Från Word, ODT, Excel, bilder m.m.", () => CreatePdfDialogAsync()));
        grid.Children.Add(HomeCard("combine", "Kombinera filer", "Slå ihop flera filer till en PDF", () => CombineDialogAsync()));
        grid.Children.Add(HomeCard("batch", "Konvertera flera", "Gör om många dokument till PDF", () => BatchDialogAsync()));
        grid.Children.Add(HomeCard("signature", "Signera", "Skriv under en PDF med din signatur", () => SignFromHomeAsync()));
        grid.Children.Add(HomeCard("scan", "Skanna", "Från skanner till sökbar PDF", () => ScanAsync()));
        // Compress and export first go through OpenThenAsync with a prompt instead of opening
        // their dialogs directly.
        grid.Children.Add(HomeCard("compress", "Komprimera", "Gör en PDF mindre för e-post", () => OpenThenAsync("Välj PDF att komprimera", async () => await CompressDialogAsync())));
        grid.Children.Add(HomeCard("export", "PDF till Word", "Gör om PDF till Word, bilder eller text", () => OpenThenAsync("Välj PDF att exportera", ExportDialogAsync)));
        content.Children.Add(grid);

        DockPanel recentHeader = new() { Margin = new Thickness(0, 0, 0, 8) };
        // The clear link is added only when the list has entries to clear.
        if (Settings.RecentFiles.Count > 0)
        {
            Button clear = Ui.Button("Rensa listan", () => { Settings.RecentFiles.Clear(); Settings.Save(); BuildHome(); }, "link");
            DockPanel.SetDock(clear, Dock.Right);
            recentHeader.Children.Add(clear);
        }
        recentHeader.Children.Add(Ui.Text("Senast öppnade", 15, FontWeights.SemiBold));
        content.Children.Add(recentHeader);
        StackPanel recent = new();
        if (Settings.RecentFiles.Count == 0)
            recent.Children.Add(new TextBlock { Text = "Inga nyligen öppnade filer.", Foreground = Ui.Res("Faint"), Margin = new Thickness(0, 20, 0, 20), HorizontalAlignment = HorizontalAlignment.Center });
        // ToList takes a snapshot of the list, which the per-row handlers below modify.
        foreach (string file in Settings.RecentFiles.ToList())
        {
            // Each lambda captures its own file, because foreach gives a fresh loop variable per
            // iteration.
            Button remove = Ui.Tool("close", null, "Ta bort från listan", () => { Settings.RecentFiles.Remove(file); Settings.Save(); BuildHome(); });
            DockPanel.SetDock(remove, Dock.Right);
            DockPanel row = new();
            row.Children.Add(remove);
            row.Children.Add(new ContentControl { Content = Icons.Get("filePdf", 20, Ui.Res("Danger")), Margin = new Thickness(0, 0, 12, 0) });
            row.Children.Add(new StackPanel().With(s =>
            {
                s.Children.Add(Ui.Text(Path.GetFileName(file), 13.5, FontWeights.SemiBold));
                // GetDirectoryName returns null for a root path, so an empty line is shown
                // instead.
                s.Children.Add(Ui.Text(Path.GetDirectoryName(file) ?? "", 12, foreground: Ui.Res("Faint")));
            }));
            Border item = new() { Padding = new Thickness(16, 8, 8, 8), BorderBrush = Ui.Res("Border"), BorderThickness = new Thickness(0, 0, 0, 1), Background = Brushes.Transparent, Child = row, Cursor = Cursors.Hand };
            item.MouseEnter += delegate { item.Background = Ui.Res("Hover"); };
            item.MouseLeave += delegate { item.Background = Brushes.Transparent; };
            item.MouseLeftButtonUp += (_, e) =>
            {
                // A click on the remove button also bubbles to the row; when IsInside reports the
                // source within that button, the row does nothing and leaves the removal to the
                // button's own handler.
                if (e.OriginalSource is DependencyObject d && IsInside(d, remove)) return;
                // A file that no longer exists is removed from the list with a warning instead of
                // being opened, and the screen is rebuilt without it.
                if (!File.Exists(file)) { _feedback.Toast("Filen finns inte längre.", ToastKind.Warning); Settings.RecentFiles.Remove(file); Settings.Save(); BuildHome(); return; }
                // The open is started without awaiting, so the handler returns at once.
                _ = OpenPathsAsync([file]);
            };
            recent.Children.Add(item);
        }
        content.Children.Add(new Border { Style = Ui.Style("Card"), Child = recent, ClipToBounds = true });

        Border drop = new()
        {
            BorderBrush = Ui.Res("BorderStrong"), BorderThickness = new Thickness(2), CornerRadius = new CornerRadius(12),
            Padding = new Thickness(18), Margin = new Thickness(0, 24, 0, 0),
            Child = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center }
                .With(s => { s.Children.Add(Icons.Get("open", 18, Ui.Res("Faint"))); s.Children.Add(Ui.Text("  Släpp filer här för att öppna dem", 13.5, foreground: Ui.Res("Faint"))); }),
        };
        content.Children.Add(drop);

        // Replacing the content drops the previous tree, which is why each change regenerates the
        // whole screen.
        _home.Content = content;
    }

    /// <summary>
    /// primary swaps the icon colours: a white icon on the accent background instead of an accent
    /// icon on the soft accent background.
    /// </summary>
    private static Button HomeCard(string icon, string title, string desc, Action run, bool primary = false)
    {
        Border iconBox = new()
        {
            Width = 46, Height = 46, CornerRadius = new CornerRadius(12),
            Background = primary ? Ui.Res("Accent") : Ui.Res("AccentSoft"),
            Child = Icons.Get(icon, 24, primary ? System.Windows.Media.Brushes.White : Ui.Res("Accent")),
            HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 12),
        };
        StackPanel content = new();
        content.Children.Add(iconBox);
        content.Children.Add(Ui.Text(title, 14.5, FontWeights.SemiBold));
        content.Children.Add(new TextBlock { Text = desc, Foreground = Ui.Res("Muted"), FontSize = 12.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) });
        // Height NaN means auto, so the card grows with its wrapped description instead of taking
        // a fixed height from the style.
        Button button = new()
        {
            Style = Ui.Style("Btn"), Height = double.NaN, Padding = new Thickness(16, 18, 16, 18),
            Margin = new Thickness(7, 0, 7, 14), HorizontalContentAlignment = HorizontalAlignment.Left,
            VerticalContentAlignment = VerticalAlignment.Top, Content = content, BorderBrush = Ui.Res("Border"),
        };
        // run is called synchronously; callers wrap async methods in lambdas, so any returned task
        // is dropped here.
        button.Click += delegate { run(); };
        return button;
    }

    /// <summary>
    /// Only opens the system settings and shows an eight-second hint; the banner state is not
    /// changed here, so the banner stays until BuildHome runs again with a different _defaultState.
    /// </summary>
    private void MakeDefault()
    {
        DefaultApp.OpenSettings();
        _feedback.Toast("Välj PdfStudio för .pdf i fönstret som öppnades.", ToastKind.Info, seconds: 8);
    }
}
