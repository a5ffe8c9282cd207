/*
 * Page-level commands for the main window, each returning early when S holds no document. The
 * watermark and header/footer dialogs edit a clone of the document's decorations and hand it back
 * through SetDecorations only when the user confirms. The redaction log is shown as a grid and can
 * be exported as CSV. The page operations (rotate, delete, insert files or a blank page, extract)
 * apply their list changes inside doc.Commit with ChangeKind.Pages. Inserted pages first go
 * through doc.AddSource, which returns the new pages and annotations to splice in.
 */
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using PdfStudio.App.Controls;
using PdfStudio.App.Dialogs;
using PdfStudio.App.Services;
using PdfStudio.Core;
using PdfStudio.Core.Pdfium;
using PdfStudio.Core.Writing;

namespace PdfStudio.App;

public partial class MainWindow
{
    // ── Sidnummer och sidhuvud/-fot (per-sida-dekorationer, skrivs ut i sparfilen) ──

    /// <summary>Vattenstämpel: en text som läggs diagonalt över alla sidor när dokumentet sparas.</summary>
    private void ShowWatermarkDialog()
    {
        if (S is not { } doc) return;
        // Swatch clicks write straight into this clone, so the document stays untouched until a
        // non-cancel button is chosen; on cancel the clone is simply dropped.
        var previewDoc = doc.Decorations.Clone();
        var patterns = new ComboBox { IsEditable = true, Text = previewDoc.WatermarkText };
        foreach (var p in Decorations.WatermarkPresets) patterns.Items.Add(p);
        // Opacity is stored as a fraction and shown as a percentage, e.g. 0.3 appears as 30; on
        // apply the slider's 5–60 range becomes 0.05–0.60.
        var slider = new Slider { Minimum = 5, Maximum = 60, Value = previewDoc.WatermarkOpacity * 100, Width = 220 };
        var colors = new StackPanel { Orientation = Orientation.Horizontal };
        // Marks the swatch whose hex matches the current colour; comparing through Rgb.ToHex
        // lets differently written but equal colours still match.
        void Checks() { for (var i = 0; i < colors.Children.Count; i++) ((Border)colors.Children[i]).BorderBrush = Ui.Res(previewDoc.WatermarkColor.ToHex() == Decorations.WatermarkColors[i].ToHex() ? "Label" : "Transparent"); }
        void Swatches()
        {
            foreach (var hex in Decorations.WatermarkColors)
            {
                var check = new Border { Width = 24, Height = 24, Margin = new Thickness(0, 0, 8, 0), BorderThickness = new Thickness(2), CornerRadius = new CornerRadius(3), Background = Ui.Brush(hex), Cursor = System.Windows.Input.Cursors.Hand };
                // Each handler captures its own swatch colour, so clicking a swatch sets exactly
                // that colour and then refreshes the borders.
                var color = hex;
                check.MouseLeftButtonUp += (_, _) => { previewDoc.WatermarkColor = color; Checks(); };
                colors.Children.Add(check);
            }
            // Checks pairs colors.Children[i] with WatermarkColors[i], so it must run only after
            // every swatch has been added in the same order.
            Checks();
        }
        Swatches();
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock
        {
            Text = "Texten läggs diagonalt över alla sidor när dokumentet sparas. Du ser en förhandsvisning direkt.",
            TextWrapping = TextWrapping.Wrap, Foreground = Ui.Res("Muted"), Margin = new Thickness(0, 0, 0, 12),
        });
        panel.Children.Add(new TextBlock { Text = "Text", Style = Ui.Style("SectionLabel"), Margin = new Thickness(0, 0, 0, 4) });
        panel.Children.Add(patterns);
        panel.Children.Add(new TextBlock { Text = "Färg", Style = Ui.Style("SectionLabel") });
        panel.Children.Add(colors);
        panel.Children.Add(new TextBlock { Text = "Genomskinlighet", Style = Ui.Style("SectionLabel") });
        panel.Children.Add(slider);
        // The dialog returns the chosen button's value, with "cancel" passed as the fallback
        // result.
        var action = Dialog.Show(this, "Vattenstämpel", panel,
            [new DialogButton<string>("Avbryt", "cancel", "Btn"), new DialogButton<string>("Ta bort", "remove", "Btn"), new DialogButton<string>("Använd", "ok", "primary")], "cancel", 460, "filePdf");
        if (action == "cancel") return;
        // "Ta bort" only empties the text; opacity and colour are still taken from the controls
        // and saved.
        previewDoc.WatermarkText = action == "remove" ? "" : patterns.Text.Trim();
        previewDoc.WatermarkOpacity = slider.Value / 100;
        doc.SetDecorations(previewDoc);
    }

    private void ShowHeaderFooterDialog()
    {
        if (S is not { } doc) return;
        // Same clone-then-commit pattern as the watermark dialog: nothing reaches the document
        // unless the user confirms.
        var d = doc.Decorations.Clone();
        // Redigerbara kombilistor med platshållarförslag – sex fält i ett 3×2-rutnät.
        static ComboBox Field(string value)
        {
            var box = new ComboBox { IsEditable = true, Text = value, Width = 170, Margin = new Thickness(0, 0, 8, 0) };
            // The empty first item lets a field be cleared from the list, and the preset codes are
            // offered as suggestions while free text stays allowed.
            box.Items.Add("");
            foreach (var (_, code) in Decorations.FooterPresets) box.Items.Add(code);
            return box;
        }
        static TextBlock Lbl(string t) => new() { Text = t, Width = 170, Foreground = Ui.Res("Muted"),
            FontSize = 12, Margin = new Thickness(0, 0, 8, 2) };
        var hl = Field(d.HeaderLeft);
        var hc = Field(d.HeaderCenter);
        var hr = Field(d.HeaderRight);
        var fl = Field(d.FooterLeft);
        var fc = Field(d.FooterCenter);
        var fr = Field(d.FooterRight);
        // When no header or footer is set yet, the centre footer is prefilled with a page-number
        // pattern, so pressing Apply immediately gives page numbers.
        if (!d.HasHeaderFooter) fc.Text = "Sida {sida} av {antal}";
        var size = new TextBox { Text = d.FontSize.ToString("0.#"), Width = 60 };
        var startNum = new TextBox { Text = d.StartNumber.ToString(), Width = 60 };
        var skip = new CheckBox { Content = "Inte på första sidan (försättsblad)", IsChecked = d.SkipFirstPage };
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock
        {
            Text = "Koder: {sida}, {antal}, {datum}, {filnamn}. Texten läggs på varje sida när dokumentet sparas.",
            TextWrapping = TextWrapping.Wrap, Foreground = Ui.Res("Muted"), Margin = new Thickness(0, 0, 0, 10),
        });
        panel.Children.Add(Row(Lbl("Vänster"), Lbl("Mitten"), Lbl("Höger")));
        panel.Children.Add(new TextBlock { Text = "SIDHUVUD", Style = Ui.Style("SectionLabel"), Margin = new Thickness(0, 2, 0, 4) });
        panel.Children.Add(Row(hl, hc, hr));
        panel.Children.Add(new TextBlock { Text = "SIDFOT", Style = Ui.Style("SectionLabel"), Margin = new Thickness(0, 6, 0, 4) });
        panel.Children.Add(Row(fl, fc, fr));
        panel.Children.Add(Row(new TextBlock { Text = "Textstorlek (pt) ", VerticalAlignment = VerticalAlignment.Center },
            size, new TextBlock { Text = "    Första sidnummer ", VerticalAlignment = VerticalAlignment.Center }, startNum));
        panel.Children.Add(skip);
        var action = Dialog.Show(this, "Sidnummer, sidhuvud och sidfot", panel,
            [new DialogButton<string>("Avbryt", "cancel", "Btn"), new DialogButton<string>("Ta bort", "remove", "Btn"), new DialogButton<string>("Använd", "ok", "primary")], "cancel", 620, "text");
        if (action == "cancel") return;
        if (action == "remove")
            d.HeaderLeft = d.HeaderCenter = d.HeaderRight = d.FooterLeft = d.FooterCenter = d.FooterRight = "";
        else
        {
            d.HeaderLeft = hl.Text; d.HeaderCenter = hc.Text; d.HeaderRight = hr.Text;
            d.FooterLeft = fl.Text; d.FooterCenter = fc.Text; d.FooterRight = fr.Text;
            // Commas are turned into dots before an invariant parse, so "10,5" becomes 10.5. The
            // result is clamped to 5–30 (40 gives 30), and unparsable text keeps the old size.
            if (double.TryParse(size.Text.Replace(',', '.'), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var fs))
                d.FontSize = Math.Clamp(fs, 5, 30);
            // A negative start number becomes 0, and text that is not an integer leaves the old
            // value.
            if (int.TryParse(startNum.Text, out var sn)) d.StartNumber = Math.Max(0, sn);
            d.SkipFirstPage = skip.IsChecked == true;
        }
        doc.SetDecorations(d);
    }

    // ── Maskeringslogg ──────────────────────────────────────────

    /// <summary>Maskeringslogg: vad som maskerades, när och av vem – med CSV-export för dokumentation.</summary>
    private void ShowRedactionLog()
    {
        if (S is not { } doc) return;
        var log = doc.RedactionLog;
        var grid = new Grid();
        string[] headers = ["Sida", "Typ", "Grund / text", "Av", "Tid"];
        // Fixed column widths, 540 units in total; longer values are cut with an ellipsis instead
        // of widening the grid.
        foreach (var w in new double[] { 50, 80, 170, 120, 120 })
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(w) });
        // Row 0 holds the headers, which is why each log entry goes into row r + 1.
        grid.RowDefinitions.Add(new RowDefinition());
        for (var c = 0; c < headers.Length; c++)
        {
            var cell = Ui.Text(headers[c], 12, FontWeights.SemiBold, Ui.Res("Muted"));
            cell.Margin = new Thickness(0, 0, 0, 6);
            Grid.SetColumn(cell, c);
            grid.Children.Add(cell);
        }
        for (var r = 0; r < log.Count; r++)
        {
            var entry = log[r];
            grid.RowDefinitions.Add(new RowDefinition());
            string[] values =
            [
                entry.Page.ToString(), RedactionLogExport.KindName(entry.Kind),
                entry.Label ?? "–",
                entry.Author ?? "–", entry.Time.ToString("yyyy-MM-dd HH:mm"),
            ];
            for (var c = 0; c < values.Length; c++)
            {
                var cell = new TextBlock
                {
                    Text = values[c], TextTrimming = TextTrimming.CharacterEllipsis,
                    Margin = new Thickness(0, 3, 8, 3), FontSize = 12.5,
                };
                Grid.SetRow(cell, r + 1);
                Grid.SetColumn(cell, c);
                grid.Children.Add(cell);
            }
        }
        var withContent = new CheckBox
        {
            Content = "Ta med det maskerade innehållet i filen (känsliga uppgifter – förvara säkert)",
            Margin = new Thickness(0, 12, 0, 0),
        };
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock
        {
            Text = $"{log.Count} maskeringar har verkställts i det här dokumentet. Loggen sparas aldrig i PDF-filen – exportera den som underlag om du behöver dokumentera utlämnandet.",
            TextWrapping = TextWrapping.Wrap, Foreground = Ui.Res("Muted"), Margin = new Thickness(0, 0, 0, 12),
        });
        panel.Children.Add(new ScrollViewer { Content = grid, MaxHeight = 320, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        panel.Children.Add(withContent);
        // Only the save button yields true; the fallback value is false, so closing the dialog in
        // any other way skips the export.
        if (Dialog.Show(this, "Maskeringslogg", panel, [new DialogButton<bool>("Stäng", false, "Btn"),
                new DialogButton<bool>("Spara som CSV…", true, "primary")], false, 640, "info") is not true) return;
        var dialog = new SaveFileDialog
        {
            Filter = Loc.Filter("CSV-fil (öppnas i Excel)|*.csv"),
            FileName = Path.GetFileNameWithoutExtension(doc.Name) + " – maskeringslogg.csv",
            InitialDirectory = doc.FilePath is { } p ? Path.GetDirectoryName(p)! : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            // Whether the redacted content itself is written to the CSV depends on the checkbox.
            File.WriteAllBytes(dialog.FileName, RedactionLogExport.ToCsv(doc.Name, log, withContent.IsChecked == true));
            // Copies the saved file's path into a local that the toast's "Visa i mapp" action
            // passes to ShowInFolder.
            var folder = dialog.FileName;
            _feedback.Toast("Maskeringsloggen sparades.", ToastKind.Success, ("Visa i mapp", () => ShowInFolder(folder)));
        }
        catch (Exception ex)
        {
            _feedback.Toast("Kunde inte spara loggen: " + ex.Message, ToastKind.Error);
        }
    }

    // ── Sidoperationer ───────────────────────────────────────────

    private List<PageEntry> SelectedPages() => S?.Pages.Where(p => S.SelectedPages.Contains(p.Id)).ToList() ?? [];

    /// <summary>Markerade sidor – eller sidan du tittar på om inget är markerat.</summary>
    private List<PageEntry> TargetPages()
    {
        var sel = SelectedPages();
        // Falls back to the current page only when nothing is selected and the document has pages.
        // The index is clamped, so CurrentPage 7 in a five-page document picks index 4; with no
        // document the empty selection is returned.
        return sel.Count > 0 || S is not { Pages.Count: > 0 } doc
            ? sel : [doc.Pages[Math.Clamp(_viewer.CurrentPage, 0, doc.Pages.Count - 1)]];
    }

    /// <summary>Var nya sidor hamnar – mest relevant om du infogar bredvid dina markerade.</summary>
    private int InsertIndex()
    {
        var doc = S!;
        // Collects the positions of the selected pages and inserts after the last one, e.g.
        // selected positions 1 and 3 give 4; with nothing selected, new pages go at the end. This
        // assumes S is set.
        var indices = doc.Pages.Select((p, i) => doc.SelectedPages.Contains(p.Id) ? i : -1).Where(i => i >= 0).ToList();
        return indices.Count > 0 ? indices.Max() + 1 : doc.Pages.Count;
    }

    private void RotatePages(List<PageEntry> pages, int delta)
    {
        if (S is not { } doc || pages.Count == 0) return;
        var ids = pages.Select(p => p.Id).ToHashSet();
        doc.Commit(ChangeKind.Pages, () =>
        {
            foreach (var p in doc.Pages.Where(p => ids.Contains(p.Id)))
                p.Rotation = ((p.Rotation + delta) % 360 + 360) % 360;
        });
    }

    private void DeletePages(List<PageEntry> pages)
    {
        if (S is not { } doc || pages.Count == 0) return;
        // Refuses any deletion that would leave no pages. Other code, such as InsertBlankPage,
        // indexes doc.Pages and relies on at least one page being present.
        if (pages.Count >= doc.Pages.Count) { _feedback.Toast("Dokumentet måste ha minst en sida.", ToastKind.Warning); return; }
        var ids = pages.Select(p => p.Id).ToHashSet();
        doc.Commit(ChangeKind.Pages, () =>
        {
            doc.Pages.RemoveAll(p => ids.Contains(p.Id));
            // Annotations on the removed pages are dropped and their ids are removed from the
            // selection, so neither list keeps ids of pages that no longer exist.
            doc.Annots.RemoveAll(a => ids.Contains(a.PageId));
            doc.SelectedPages.ExceptWith(ids);
        });
    }

    /// <summary>Bäddar in filer som nya sidor vid <paramref name="at"/>; bilder, textfiler och Office-dokument omvandlas till PDF först.</summary>
    private async Task InsertFilesAsync(string[] files, int at)
    {
        // Read-only documents accept no inserted pages.
        if (S is not { } doc || doc.ReadOnly) return;
        var newPages = new List<PageEntry>();
        var newAnnots = new List<Annot>();
        foreach (var file in files)
        {
            try
            {
                byte[] pdf;
                // The busy indicator covers only the conversion of one file and is disposed before
                // AddSource runs.
                using (_feedback.Busy("Läser " + Path.GetFileName(file) + "…"))
                    pdf = await FileToPdfBytesAsync(file);
                var (p, a) = doc.AddSource(pdf, Path.GetFileName(file));
                newPages.AddRange(p);
                newAnnots.AddRange(a);
            }
            catch (Exception ex) { ShowConversionError(ex, file); }
        }
        // When no file succeeded, no commit is made.
        if (newPages.Count == 0) return;
        doc.Commit(ChangeKind.Pages, () =>
        {
            // The insert position is clamped to the current page count, e.g. at = 10 with 4 pages
            // inserts at 4. The inserted pages then become the whole selection.
            doc.Pages.InsertRange(Math.Clamp(at, 0, doc.Pages.Count), newPages);
            doc.Annots.AddRange(newAnnots);
            doc.SelectedPages.Clear();
            foreach (var p in newPages) doc.SelectedPages.Add(p.Id);
        });
        _viewer.ScrollToPage(at);
    }

    private async Task InsertFilesDialogAsync(int at)
    {
        var picked = PickFiles(AllFilter, "Infoga sidor");
        if (picked.Length > 0) await InsertFilesAsync(picked, at);
    }

    private void InsertBlankPage(int at)
    {
        if (S is not { } doc) return;
        // The new page copies the size of the page just before the insertion point: at = 0 uses
        // the first page, and an at past the end uses the last page.
        var dims = doc.Geometry(doc.Pages[Math.Clamp(at - 1, 0, doc.Pages.Count - 1)]);
        var (p, a) = doc.AddSource(PdfEngine.BlankPage(dims.Width, dims.Height), "tom sida");
        doc.Commit(ChangeKind.Pages, () => doc.Pages.InsertRange(Math.Clamp(at, 0, doc.Pages.Count), p));
        _viewer.ScrollToPage(at);
    }

    private async Task ExtractPagesAsync(List<PageEntry> pages)
    {
        if (S is not { } doc || pages.Count == 0) return;
        // Reorders the requested pages into document order, whatever order they were passed in.
        var ordered = doc.Pages.Where(p => pages.Any(x => x.Id == p.Id)).ToList();
        var first = doc.Pages.IndexOf(ordered[0]) + 1;
        var last = doc.Pages.IndexOf(ordered[^1]) + 1;
        // The file name shows the first and last page numbers (1-based), so pages 2, 3 and 7 give
        // "2-7" even though the range has gaps.
        var range = ordered.Count == 1 ? $"{first}" : $"{first}-{last}";
        var dir = doc.FilePath is { } p ? Path.GetDirectoryName(p)!
            : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        var path = PickSavePath(Path.Combine(dir, Path.GetFileNameWithoutExtension(doc.Name) + " (s. " + range + ").pdf"), "Extrahera sidor");
        if (path == null) return;
        try
        {
            byte[] bytes;
            using (_feedback.Busy("Extraherar…"))
                bytes = await Task.Run(() => doc.BuildBytes(true, ordered));
            // A failed write is turned into an IOException so that the catch below reports it with
            // the same toast as any other error.
            if (!WriteFile(path, bytes, out var err)) throw new IOException(err);
            var folder = path;
            _feedback.Toast($"{ordered.Count} sidor extraherades till {Path.GetFileName(path)}", ToastKind.Success,
                ("Öppna", () => OpenPathsAsync([folder])));
        }
        catch (Exception ex) { _feedback.Toast("Kunde inte spara: " + ex.Message, ToastKind.Error); }
    }
}
