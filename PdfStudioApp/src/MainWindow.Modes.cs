/*
 * Builds the mode-dependent parts of the main window: the overflow menu, switching between view,
 * comment, redact and pages modes, and the sub toolbar below the mode bar. SetMode stores the
 * chosen mode for the current session, picks that mode's default tool and opens or closes the
 * redaction panel. It then rebuilds the mode bar, sub bar, content visibility and sidebar.
 * RenderSubBar rebuilds both halves of the sub bar from the session, tool, mode and read-only
 * flag, so the swatch and toggle callbacks call it again to refresh which control shows as
 * selected. Redaction style choices are written to Settings and saved at once.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using PdfStudio.App.Controls;
using PdfStudio.App.Dialogs;
using PdfStudio.Core;
using PdfStudio.Core.Services;

namespace PdfStudio.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Creates a new context menu on every call, placed below the anchor. Enabled states are worked
    /// out once, when the menu opens, from the session captured in s. Document items are disabled
    /// without a session, and editing items also need a writable document.
    /// </summary>
    private void ShowMoreMenu(FrameworkElement anchor)
    {
        // Captured once so the enabled flags and the item lambdas all refer to the same session.
        var s = S;
        var menu = new System.Windows.Controls.ContextMenu { PlacementTarget = anchor, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        // Local shorthand that forwards to AddMenuItem for this menu; enabled defaults to true and
        // gesture is optional.
        void Item(string label, Action run, bool enabled = true, string? gesture = null) => AddMenuItem(menu, label, run, enabled, gesture);
        // Async commands are started with a discard and not awaited. The entries above the first
        // separator need no open document.
        Item("Skapa PDF…", () => _ = CreatePdfDialogAsync(), true);
        Item("Kombinera filer…", () => _ = CombineDialogAsync(), true);
        Item("Konvertera flera filer…", () => _ = BatchDialogAsync(), true);
        Item("Skanna…", () => _ = ScanAsync(), true);
        menu.Items.Add(new System.Windows.Controls.Separator());
        Item("Spara som…", () => _ = SaveAsync(true), s != null, "Ctrl+Skift+S");
        Item("Komprimera (gör filen mindre)…", () => _ = CompressDialogAsync(), s != null && !s.ReadOnly);
        Item("Exportera till Word, bild eller text…", () => _ = ExportDialogAsync(), s != null);
        Item("Känn igen text (OCR)", () => _ = RunOcrAsync(), s != null && !s.ReadOnly);
        Item("Lösenordsskydd…", ShowProtectionDialog, s != null && !s.ReadOnly);
        Item("Sidnummer och sidhuvud…", ShowHeaderFooterDialog, s != null && !s.ReadOnly);
        Item("Vattenstämpel…", ShowWatermarkDialog, s != null && !s.ReadOnly);
        Item("Skicka med e-post…", () => _ = EmailAsync(), s != null);
        Item("Dokumentegenskaper", ShowProperties, s != null);
        // The null-forgiving operators depend on this item being enabled only when s and its
        // FilePath were non-null at open time.
        Item("Visa i mapp", () => ShowInFolder(s!.FilePath!), s?.FilePath != null);
        Item("Stäng dokument", () => _ = CloseSessionAsync(s!), s != null, "Ctrl+W");
        menu.Items.Add(new System.Windows.Controls.Separator());
        Item("Inställningar…", ShowSettings);
        Item("Kortkommandon", ShowShortcuts);
        Item("Rapportera ett problem…", ShowReportProblem);
        Item("Sök efter uppdateringar…", () => _ = CheckForUpdatesAsync());
        Item("Om PdfStudio", ShowAbout);
        menu.IsOpen = true;
    }

    // --- Lägen ---

    public void SetMode(Mode mode)
    {
        // Without an open document the call does nothing.
        var s = S;
        if (s == null) return;
        // Read before the dictionary write so the redact-panel check can tell whether redact mode
        // is being entered or left.
        var previous = CurrentMode;
        // Modes are kept per session, so each open document remembers its own mode.
        _modes[s] = mode;
        // Välj ett vettigt verktyg för läget
        _viewer.SetTool(DefaultTool(mode));
        // Redigeringspanelen följer med i läget
        if (mode == Mode.Redact && previous != Mode.Redact) SetRightPanel("redact");
        else if (mode != Mode.Redact && _right == "redact") SetRightPanel("none");
        // The organizer is refreshed whenever Pages mode is set, including when it is set again.
        if (mode == Mode.Pages) _organizer.Refresh();
        // The UI is rebuilt only after the mode, tool and panel state above have been updated.
        BuildModeBar();
        RenderSubBar();
        UpdateContentVisibility();
        RenderSidebar();
    }

    /// <summary>
    /// Comment mode starts with Highlight and Redact mode with RedactText. Every other mode falls
    /// back to Select.
    /// </summary>
    private static Tool DefaultTool(Mode m) => m switch
    {
        Mode.Comment => Tool.Highlight,
        Mode.Redact => Tool.RedactText,
        _ => Tool.Select,
    };

    // --- Undranad rad ---

    private void RenderSubBar()
    {
        // Both halves are cleared first, so each call rebuilds the bar from scratch and can be
        // repeated after any state change.
        SubBarLeft.Children.Clear();
        SubBarRight.Children.Clear();
        var s = S;
        // Hidden when no document is open or in fullscreen. With a document in fullscreen the
        // controls are still built, only hidden.
        SubBarBorder.Visibility = s == null || _fullscreen ? Visibility.Collapsed : Visibility.Visible;
        if (s == null) return;
        var tool = _viewer.Tool;
        var mode = CurrentMode;
        var read = s.ReadOnly;

        // A toggle is selected when its tool is the current one. It is disabled on read-only
        // documents, except Select and Hand, which stay usable for reading and navigation.
        UIElement ToolToggle(Tool t, string icon, string label, string tip) =>
            Ui.Toggle(icon, label, tip, tool == t, () => SetTool(t), !read || t is Tool.Select or Tool.Hand);

        switch (mode)
        {
            case Mode.View:
                SubBarLeft.Children.Add(ToolToggle(Tool.Select, "textCursor", "Välj", "Välj och kopiera text, flytta objekt (V)"));
                SubBarLeft.Children.Add(ToolToggle(Tool.Hand, "hand", "Panorera", "Panorera (H) – håll mellanslag för att panorera tillfälligt"));
                SubBarLeft.Children.Add(Ui.Separator());
                SubBarLeft.Children.Add(SignButton(tool, read));
                SubBarLeft.Children.Add(Ui.Separator());
                SubBarLeft.Children.Add(Ui.Toggle("sidebar", null, "Visa/dölj sidopanel", Settings.SidebarOpen, ToggleSidebar));
                break;
            case Mode.Comment:
                SubBarLeft.Children.Add(ToolToggle(Tool.Select, "cursor", "Välj", "Välj och flytta objekt (V)"));
                SubBarLeft.Children.Add(Ui.Separator());
                SubBarLeft.Children.Add(ToolToggle(Tool.Highlight, "highlight", "Markera", "Markera text med överstrykningspenna – dra över texten eller rita en ruta (U)"));
                SubBarLeft.Children.Add(ToolToggle(Tool.Underline, "underline", "Understryk", "Understryk text"));
                SubBarLeft.Children.Add(ToolToggle(Tool.StrikeOut, "strikeout", "Genomstryk", "Genomstryk text"));
                SubBarLeft.Children.Add(Ui.Separator());
                SubBarLeft.Children.Add(ToolToggle(Tool.Note, "note", "Kommentar", "Klistra en kommentar på sidan (N)"));
                SubBarLeft.Children.Add(ToolToggle(Tool.FreeText, "text", "Textruta", "Skriv text direkt på sidan (T)"));
                SubBarLeft.Children.Add(ToolToggle(Tool.Ink, "pen", "Penna", "Rita frihand (P)"));
                SubBarLeft.Children.Add(ShapesButton(tool, read));
                // The toggle's own action is a no-op. The Click handler on the next line opens the
                // stamp menu, anchored to this button.
                var stampBtn = Ui.Toggle("star", "Stämpel", "Stämpla dokumentet (Godkänd, Mottagen, Utkast …)", tool == Tool.Stamp, () => { }, !read);
                stampBtn.Click += (_, _) => ShowStampMenu(stampBtn);
                SubBarLeft.Children.Add(stampBtn);
                SubBarLeft.Children.Add(SignButton(tool, read));
                // Adds color and width controls only for tools that have them.
                AddToolOptions(tool);
                break;
            case Mode.Redact:
                // Maskering: välj text eller område, markera sidor och verkställ permanent
                var count = s.RedactionCount;
                SubBarLeft.Children.Add(ToolToggle(Tool.RedactText, "redactText", "Maskera text", "Markera text som ska maskeras"));
                SubBarLeft.Children.Add(ToolToggle(Tool.RedactArea, "redact", "Maskera område", "Dra en ruta över det som ska maskeras (R)"));
                // Selected while the right panel shows redaction search, and clicking it toggles
                // that panel.
                SubBarLeft.Children.Add(Ui.Toggle("searchRedact", "Sök & maskera", "Hitta personnummer, e-post, namn m.m. och maskera alla", _right == "redact", () => ToggleRight("redact")));
                SubBarLeft.Children.Add(ToolToggle(Tool.Select, "cursor", "Välj", "Välj och flytta markeringar"));
                SubBarLeft.Children.Add(Ui.Tool("fitPage", "Maskera sidor…", "Maskera hela sidor (t.ex. 2-4, 7)", RedactPagesDialog, !read));
                SubBarLeft.Children.Add(Ui.Separator());
                AddRedactStyle(SubBarLeft.Children);
                SubBarLeft.Children.Add(Ui.Separator());
                // The log button is enabled only after something has been redacted.
                SubBarLeft.Children.Add(Ui.Tool("info", "Logg", "Visa vad som har maskerats (maskeringslogg)", ShowRedactionLog, s.RedactionLog.Count > 0));
                SubBarLeft.Children.Add(Ui.Tool("eraser", "Rensa markeringar", "Ta bort alla maskeringsmarkeringar", ClearRedactionMarks, count > 0));
                // The count appears in the label, so three marks read "Verkställ maskering (3)".
                // The button is disabled with no marks or on a read-only document.
                var apply = Ui.Tool("shield", count > 0 ? $"Verkställ maskering ({count})" : "Verkställ maskering", "Ta bort innehållet under markeringarna permanent", () => _ = ApplyRedactionsAsync(), count > 0 && !read);
                // The danger colouring is used only when the button can actually be used.
                if (count > 0 && !read) { apply.Background = Ui.Res("Danger"); apply.Foreground = System.Windows.Media.Brushes.White; }
                apply.Margin = new Thickness(6, 0, 0, 0);
                SubBarLeft.Children.Add(apply);
                break;
            case Mode.Pages:
                // Worked out once when the bar is built and captured by the rotate, delete and
                // extract actions.
                var target = TargetPages();
                // Left rotation passes -90 degrees and right rotation passes 90.
                SubBarLeft.Children.Add(Ui.Tool("rotateLeft", "Rotera vänster", "Rotera markerade sidor åt vänster", () => RotatePages(target, -90), !read));
                SubBarLeft.Children.Add(Ui.Tool("rotateRight", "Rotera höger", "Rotera markerade sidor åt höger", () => RotatePages(target, 90), !read));
                // Delete needs an explicit page selection, while rotate acts on the target pages.
                SubBarLeft.Children.Add(Ui.Tool("trash", "Ta bort", "Ta bort markerade sidor (Delete)", () => DeletePages(target), !read && s.SelectedPages.Count > 0));
                SubBarLeft.Children.Add(Ui.Separator());
                SubBarLeft.Children.Add(Ui.Tool("insert", "Infoga sidor", "Infoga sidor från en fil", () => _ = InsertFilesDialogAsync(InsertIndex()), !read));
                SubBarLeft.Children.Add(Ui.Tool("blankPage", null, "Infoga tom sida", () => InsertBlankPage(InsertIndex()), !read));
                // Extract stays available on read-only documents. It only needs at least one
                // target page.
                SubBarLeft.Children.Add(Ui.Tool("extract", "Extrahera", "Spara markerade sidor som ny PDF", () => _ = ExtractPagesAsync(target), target.Count > 0));
                SubBarLeft.Children.Add(Ui.Tool("split", "Dela upp", "Dela upp dokumentet i flera filer", () => _ = SplitAsync(), true));
                SubBarLeft.Children.Add(Ui.Separator());
                SubBarLeft.Children.Add(Ui.Tool("text", "Sidnummer", "Sidnummer, sidhuvud och sidfot", ShowHeaderFooterDialog, !read));
                SubBarLeft.Children.Add(Ui.Tool("filePdf", "Vattenstämpel", "Lägg en vattenstämpel på alla sidor", ShowWatermarkDialog, !read));
                if (s.SelectedPages.Count > 0)
                {
                    SubBarLeft.Children.Add(Ui.Separator());
                    SubBarLeft.Children.Add(Ui.Text($"{s.SelectedPages.Count} markerade", 13, null, Ui.Res("Muted")));
                }
                // Thumbnail width can range from 100 to 320 and starts at the current organizer
                // width.
                var slider = new System.Windows.Controls.Slider { Minimum = 100, Maximum = 320, Value = _organizerWidth, Width = 140, VerticalAlignment = VerticalAlignment.Center };
                // The width is saved only when the mouse is released, not on every change. The int
                // cast truncates, so 187.6 is stored as 187.
                slider.PreviewMouseUp += (_, _) => { Settings.OrganizerThumbWidth = (int)slider.Value; Settings.Save(); OrganizerSliderReleased(slider); };
                SubBarRight.Children.Add(Icons.Get("image", 14, Ui.Res("Muted")));
                SubBarRight.Children.Add(slider);
                // Pages mode returns here, so the navigation and zoom controls below are added
                // only in the other modes.
                return;
        }

        var right = SubBarRight.Children;
        // Shows the current layout on the button; any layout other than Single or Two uses the
        // scroll icon.
        var layoutIcon = _viewer.Layout switch
        {
            PageLayout.Single => "onePage",
            PageLayout.Two => "twoPages",
            _ => "scroll",
        };
        // The button's own action is a no-op; the Click handler opens the view menu at the button.
        var viewBtn = Ui.Tool(layoutIcon, null, "Visning: sidlayout, mörka sidor, helskärm och tema", () => { }, true);
        viewBtn.Click += (_, _) => ShowViewMenu(viewBtn);
        right.Add(viewBtn);
        right.Add(Ui.Separator());
        right.Add(Ui.Tool("left", null, "Föregående sida", () => _viewer.StepPage(-1), true));
        // A new page box replaces the field on every render. It shows the zero-based CurrentPage
        // as a one-based number, so index 0 appears as "1".
        _pageBox = new System.Windows.Controls.TextBox
        {
            Width = 46,
            Height = 28,
            Text = (_viewer.CurrentPage + 1).ToString(),
            HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center,
            Padding = new Thickness(2, 0, 2, 0),
        };
        // Must run after the new box has been assigned, so the handlers attach to the current
        // instance.
        WirePageBox();
        right.Add(_pageBox);
        right.Add(Ui.Text($"  av {s.Pages.Count}", 13, null, Ui.Res("Muted")));
        right.Add(Ui.Tool("right", null, "Nästa sida", () => _viewer.StepPage(1), true));
        right.Add(Ui.Separator());
        right.Add(Ui.Tool("minus", null, "Zooma ut (Ctrl −)", () => _viewer.ZoomStep(false), true));
        var zoomBtn = new System.Windows.Controls.Button { Style = Ui.Style("Btn"), Height = 28, MinWidth = 60, Padding = new Thickness(6, 0, 6, 0) };
        // Zoom is a factor and is shown rounded as a percentage, so 1.25 appears as "125 %". The
        // TextBlock is kept in a field along with the button.
        _zoomText = new System.Windows.Controls.TextBlock { Text = $"{Math.Round(_viewer.Zoom * 100)} %" };
        zoomBtn.Content = _zoomText;
        zoomBtn.Click += (_, _) => ShowZoomMenu(zoomBtn);
        right.Add(zoomBtn);
        right.Add(Ui.Tool("plus", null, "Zooma in (Ctrl +)", () => _viewer.ZoomStep(true), true));
        // The two fit toggles are selected according to the viewer's current zoom mode.
        right.Add(Ui.Toggle("fitWidth", null, "Anpassa till bredd (Ctrl+0)", _viewer.ZoomMode == ZoomMode.FitWidth, Viewer_FitWidth, true));
        right.Add(Ui.Toggle("fitPage", null, "Anpassa till sida", _viewer.ZoomMode == ZoomMode.FitPage, Viewer_FitPage, true));
    }

    /// <summary>
    /// Adds the fill swatches, label picker and preview toggle for redaction marks. Each change
    /// updates the viewer options and is saved to Settings.
    /// </summary>
    private void AddRedactStyle(System.Windows.Controls.UIElementCollection left)
    {
        var options = _viewer.Options;
        // Maskeringsfärg
        var hex = options.RedactFill?.ToHex() ?? Rgb.Black.ToHex();
        foreach (var (name, rgb) in Redaction.Fills)
        {
            // Copied so each swatch's closure keeps its own color.
            var col = rgb;
            var sw = Ui.Swatch(rgb, hex == rgb.ToHex(), () =>
            {
                // Choosing black stores null, so black is the default with no explicit fill, and
                // Settings stores an empty string for it.
                options.RedactFill = col.ToHex() == Rgb.Black.ToHex() ? null : col;
                Settings.RedactFill = options.RedactFill?.ToHex() ?? "";
                Settings.Save();
                // Re-rendering moves the selected mark to the new swatch.
                RenderSubBar();
            });
            sw.ToolTip = "Maskeringsfärg: " + name;
            left.Add(sw);
        }
        // Etikett i den maskerade ytan
        var labelBox = PdfViewer.LabelCombo(options.RedactLabel, text =>
        {
            // The viewer option passes through NullIfEmpty, while Settings keeps the trimmed text.
            options.RedactLabel = NullIfEmpty(text);
            Settings.RedactLabel = text.Trim();
            Settings.Save();
        });
        labelBox.Margin = new Thickness(6, 0, 0, 0);
        left.Add(labelBox);
        left.Add(Ui.Toggle("redact", "Visa svart", "Visa markeringarna som de blir efter maskering (helt fyllda)", options.RedactPreview, () =>
        {
            // Flips the preview, saves it, then refreshes the annotations so existing marks are
            // redrawn in the new style before the bar is rebuilt.
            options.RedactPreview = !options.RedactPreview;
            Settings.RedactPreview = options.RedactPreview;
            Settings.Save();
            _viewer.RefreshAnnots();
            RenderSubBar();
        }));
    }

    /// <summary>
    /// Asks for a page range and marks those whole pages for redaction. Nothing is removed until
    /// the redaction is applied separately.
    /// </summary>
    private void RedactPagesDialog()
    {
        if (S is not { } s) return;
        // The suggested answer is the current page, one-based.
        var input = Dialogs.Dialog.Prompt(this, "Maskera hela sidor", $"Vilka sidor ska maskeras helt? Ange t.ex. 2 eller 2-4, 7 (dokumentet har {s.Pages.Count} sidor).", (_viewer.CurrentPage + 1).ToString());
        // A null answer means the prompt was cancelled.
        if (input == null) return;
        // Parsed against the page count; an empty result triggers the warning below instead of
        // marking anything.
        var indices = Redaction.ParsePageRange(input, s.Pages.Count);
        if (indices.Count == 0)
        {
            _feedback.Toast("Inga giltiga sidnummer angavs.", ToastKind.Warning);
            return;
        }
        // Uses the current fill and label, and the author name via NullIfEmpty. The returned count
        // is shown in the toast.
        var marked = s.MarkPagesForRedaction(indices, _viewer.Options.RedactFill, _viewer.Options.RedactLabel, NullIfEmpty(Settings.AuthorName));
        _feedback.Toast($"{marked} sidor markerades för maskering. Välj Verkställ maskering för att ta bort innehållet.", ToastKind.Success);
    }

    private void AddToolOptions(Tool tool)
    {
        // Whiteout gets only a note that the covered text stays in the file, with no color or
        // width options.
        if (tool == Tool.Whiteout)
        {
            SubBarLeft.Children.Add(Ui.Separator());
            SubBarLeft.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = "Vit ruta som täcker det som står under. Texten finns kvar i filen – använd Maskera för känsligt innehåll.",
                Foreground = Ui.Res("Muted"),
                FontSize = 12.5,
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 420,
            });
            return;
        }
        // Tools outside this list get no options.
        if (tool is not (Tool.FreeText or Tool.Highlight or Tool.Underline or Tool.StrikeOut
            or Tool.Ink or Tool.Note or Tool.Rect or Tool.Ellipse or Tool.Line or Tool.Arrow)) return;
        SubBarLeft.Children.Add(Ui.Separator());
        // Highlight uses its own palette; every other tool shares a fixed list of six colors.
        var palette = tool == Tool.Highlight
            ? Rgb.HighlightColors
            : [Rgb.Red, new Rgb(0.12, 0.35, 0.9), new Rgb(0.1, 0.6, 0.3), new Rgb(0.95, 0.55, 0.1), new Rgb(0.1, 0.1, 0.12), new Rgb(1, 0.82, 0.25)];
        // The selected swatch is found by comparing hex strings with the tool's current color.
        var current = _viewer.Options.Colors[tool];
        foreach (var color in palette)
        {
            var c = color;
            SubBarLeft.Children.Add(Ui.Swatch(color, color.ToHex() == current.ToHex(), () =>
            {
                _viewer.Options.Colors[tool] = c;
                // Only the highlight color is saved to Settings. The other colors change only the
                // viewer options.
                if (tool == Tool.Highlight) { Settings.HighlightColor = c.ToHex(); Settings.Save(); }
                RenderSubBar();
            }));
        }
        // Shape and ink tools get a line-width list, and FreeText gets a font-size list.
        if (tool is Tool.Ink or Tool.Rect or Tool.Ellipse or Tool.Line or Tool.Arrow or Tool.FreeText)
        {
            var combo = new System.Windows.Controls.ComboBox { Width = 80, Margin = new Thickness(8, 0, 0, 0) };
            double[] widths = tool == Tool.FreeText ? [8, 9, 10, 11, 12, 14, 16, 18, 20, 24, 28, 36, 48] : [0.5, 1, 2, 3, 5, 8];
            // Rect, Ellipse, Line and Arrow all read and write the shared RectWidth.
            double currentSize = tool == Tool.FreeText ? _viewer.Options.FontSize : tool == Tool.Ink ? _viewer.Options.InkWidth : _viewer.Options.RectWidth;
            foreach (var width in widths)
                combo.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = $"{width} pt", Tag = width, IsSelected = Math.Abs(width - currentSize) < 0.01 });
            // Attached after the items are added, so the initial selection does not trigger it.
            combo.SelectionChanged += (_, _) =>
            {
                // Ignores changes that leave no item selected or whose Tag is not a double.
                if (combo.SelectedItem is not System.Windows.Controls.ComboBoxItem item || item.Tag is not double w) return;
                // Unlike the swatches, a new size is neither saved to Settings nor followed by a
                // re-render.
                if (tool == Tool.FreeText) _viewer.Options.FontSize = w;
                else if (tool == Tool.Ink) _viewer.Options.InkWidth = w;
                else _viewer.Options.RectWidth = w;
            };
            SubBarLeft.Children.Add(Ui.Text(tool == Tool.FreeText ? "   Textstorlek" : "   Linjebredd", 12.5, null, Ui.Res("Muted")));
            SubBarLeft.Children.Add(combo);
        }
    }
}
