/*
 * Carries out the window's document commands: splitting the open document into files of N pages, a
 * per-page context menu, combining several files into a new session, converting a batch of files
 * into separate PDFs, and dialogs for document properties, keyboard shortcuts and program
 * information. Split, page menu and properties read the active DocumentSession through S and
 * return early when there is none. Long loops run inside a _feedback.Busy scope, update its
 * progress fraction once per item, await PDF building or conversion, and report the outcome
 * through _feedback.Toast. Every dialog is built as a WPF element tree in code and shown modally
 * through Dialog.Show.
 */
using System.Text.RegularExpressions;
using System.Windows.Documents;
using System.Windows.Threading;
using PdfStudio.App.Controls;
using PdfStudio.App.Dialogs;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using PdfStudio.Core;
using PdfStudio.Core.Pdfium;
using PdfStudio.Core.Services;
using Brushes = System.Windows.Media.Brushes;
using Cursors = System.Windows.Input.Cursors;
using Orientation = System.Windows.Controls.Orientation;

namespace PdfStudio.App;

public partial class MainWindow : Window
{
	// ---------- Document operations ----------

	private async Task SplitAsync()
	{
		DocumentSession? s = this.S; if (s is null) return;
		// A cancelled prompt, non-numeric text or a value below 1 ends the command without any
		// message.
		string? per = Dialog.Prompt(this, "Dela upp dokument", "Antal sidor per fil:", "1");
		if (per is null || !int.TryParse(per, out int n) || n < 1) return;
		// When the document has a file path, the picker starts in that file's folder.
		string? dir = PickFolder("Välj mapp för de nya filerna", s.FilePath is null ? null : Path.GetDirectoryName(s.FilePath));
		if (dir is null) return;
		try
		{
			using var busy = _feedback.Busy("Delar upp…");
			// Number of output files, rounded up so leftover pages get their own file: 10 pages
			// with n = 3 gives 4 files, the last holding one page.
			int total = (int)Math.Ceiling(s.Pages.Count / (double)n);
			string name = Path.GetFileNameWithoutExtension(s.Name);
			int idx = 0;
			// idx, not part, ends the loop; part only numbers the files and moves forward in step
			// with idx, which grows by n each pass.
			for (int part = 1; idx < s.Pages.Count; part++)
			{
				// The fraction is part/total, so the bar reads 1.0 while the last file is still
				// being built.
				busy.Update($"Skapar fil {part} av {total}…", part / (double)total);
				var chunk = s.Pages.Skip(idx).Take(n).ToList();
				// BuildBytes runs on the thread pool, so the UI keeps repainting while each chunk
				// is built.
				var bytes = await Task.Run(() => s.BuildBytes(true, chunk));
				// Zero-pads the part number to the width of total, so 12 files are named "(01)" to
				// "(12)" and sort in order.
				string suffix = part.ToString().PadLeft(total.ToString().Length, '0');
				// A failed write becomes an IOException that the catch below shows as a toast; it
				// stops the remaining parts, and files already written stay on disk.
				if (!WriteFile(Path.Combine(dir, $"{name} ({suffix}).pdf"), bytes, out string? err)) throw new IOException(err!);
				idx += n;
			}
			// The toast action opens the target folder through the shell.
			_feedback.Toast($"{total} filer skapades.", ToastKind.Success, ("Visa i mapp", () => { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(dir) { UseShellExecute = true }); }));
		}
		catch (Exception ex) { _feedback.Toast("Kunde inte dela upp: " + ex.Message, ToastKind.Error); }
	}

	private void ShowPageMenu(int index)
	{
		DocumentSession? s = this.S; if (s is null) return;
		// Selected pages take priority; the clicked page is used only when nothing is selected,
		// while the insert items always use the clicked index.
		var targets = SelectedPages();
		if (targets.Count == 0) targets = [s.Pages[index]];
		// A read-only document disables every editing item; extraction stays enabled because it
		// does not change the document.
		bool ro = s.ReadOnly;
		var menu = new ContextMenu();
		Add("Rotera vänster", () => RotatePages(targets, -90), !ro);
		Add("Rotera höger", () => RotatePages(targets, 90), !ro);
		menu.Items.Add(new Separator());
		// The returned task is discarded, so the menu click does not wait for the dialog.
		Add("Infoga sidor från fil…", () => _ = InsertFilesDialogAsync(index), !ro);
		Add("Infoga tom sida", () => InsertBlankPage(index), !ro);
		Add("Extrahera…", () => { _ = ExtractPagesAsync(targets); }, true);
		menu.Items.Add(new Separator());
		// Deleting every page is refused by DeletePages, which also drops the pages' annotations.
		Add("Ta bort", () => DeletePages(targets), !ro);
		menu.IsOpen = true;
		// Icons are looked up by the label text, so a label must match a case in MenuGlyph.
		void Add(string t, Action a, bool e) { var mi = new MenuItem { Header = t, Icon = Ui.Icon(MenuGlyph(t)) }; mi.Click += (_, _) => a(); mi.IsEnabled = e; menu.Items.Add(mi); }
	}

	/// <summary>
	/// Any label without a case, "Ta bort" included, falls through to the trash icon, so renaming
	/// another label silently gives it that icon.
	/// </summary>
	private static string MenuGlyph(string label) => label switch
	{
		"Rotera vänster" => "rotateLeft",
		"Rotera höger" => "rotateRight",
		"Infoga sidor från fil…" => "insert",
		"Infoga tom sida" => "blankPage",
		"Extrahera…" => "extract",
		_ => "trash",
	};

	private async Task CombineDialogAsync()
	{
		var editor = new FileListEditor([]);
		var add = Ui.Button("Lägg till filer…", () => editor.Add(PickFiles(AllFilter, "Lägg till filer")), icon: "plus");
		add.HorizontalAlignment = System.Windows.HorizontalAlignment.Left; add.Margin = new System.Windows.Thickness(0, 10, 0, 0);
		var panel = new StackPanel();
		panel.Children.Add(new TextBlock { Text = "Lägg till PDF-filer, Word-/ODT-dokument eller bilder. De slås ihop i den ordning de står.", TextWrapping = System.Windows.TextWrapping.Wrap, Foreground = Ui.Res("Muted"), Margin = new System.Windows.Thickness(0, 0, 0, 10) });
		panel.Children.Add(editor.View);
		panel.Children.Add(add);
		// The Kombinera button is enabled only while the list has files, and the count is checked
		// again after the dialog closes.
		if (!Dialog.Show<bool>(this, "Kombinera filer", panel, [new("Avbryt", false, "Btn"), new("Kombinera", true, "primary", () => editor.Files.Count > 0)], width: 620, icon: "combine") || editor.Files.Count == 0) return;

		// The first file that converts and opens becomes the new session; each later file is
		// appended to it. If the first file fails, the next one that succeeds takes its place.
		DocumentSession? target = null;
		using (var busy = _feedback.Busy("Kombinerar…"))
		{
			for (int i = 0; i < editor.Files.Count; i++)
			{
				string f = editor.Files[i];
				busy.Update($"Läser {Path.GetFileName(f)}…", i / (double)editor.Files.Count);
				try
				{
					var bytes = await FileToPdfBytesAsync(f);
					if (target is null)
					{
						var opened = DocumentSession.Open(bytes, "Kombinerat dokument.pdf");
						// A protected first file is rejected here, and the catch below reports it
						// so the next file can become the target.
						if (opened.ReadOnly) throw new InvalidOperationException("Dokumentet är skyddat och kan inte kombineras.");
						target = opened;
						// The suggested save location is the folder of the file that became the
						// target.
						target.SuggestedPath = Path.Combine(Path.GetDirectoryName(f)!, "Kombinerat dokument.pdf");
					}
					else
					{
						// Later files are added as extra sources, and their pages and annotations
						// are appended in list order inside a Commit, so saving rebuilds every page.
						var (newPages, newAnnots) = target.AddSource(bytes, Path.GetFileName(f));
						target.Commit(ChangeKind.Pages, () => { target.Pages.AddRange(newPages); target.Annots.AddRange(newAnnots); });
					}
				}
				catch (Exception ex) { ShowConversionError(ex, f); }
			}
		}
		// The session has no file of its own, so it is marked dirty; it is added only if at least
		// one file opened.
		if (target is not null) { target.Dirty = true; AddSession(target); }
	}

	// ---------- Batch conversion ----------

	private async Task BatchDialogAsync()
	{
		var editor = new FileListEditor([]);
		// Null means each PDF is written next to its source file; UniquePdfPath receives it as is.
		string? outDir = null;
		var outText = new TextBlock { Text = "Samma mapp som originalet", Foreground = Ui.Res("Muted"), VerticalAlignment = VerticalAlignment.Center, TextTrimming = System.Windows.TextTrimming.CharacterEllipsis, Margin = new System.Windows.Thickness(10, 0, 10, 0) };
		var outButton = Ui.Button("Välj mapp…", () =>
		{
			string? d = PickFolder("Spara PDF-filerna i");
			// Writes to the captured outDir local, which the loop below reads after the dialog
			// closes.
			if (d is not null) { outDir = d; outText.Text = d; }
		}, icon: "folder");
		var outRow = new DockPanel { Margin = new System.Windows.Thickness(0, 14, 0, 0) };
		DockPanel.SetDock(outButton, Dock.Right); outRow.Children.Add(outButton);
		outRow.Children.Add(Ui.Text("Spara i:", 13, System.Windows.FontWeights.SemiBold));
		outRow.Children.Add(outText);
		var add = Ui.Button("Lägg till filer…", () => editor.Add(PickFiles(ConvertibleFilter, "Lägg till filer")), icon: "plus");
		add.HorizontalAlignment = System.Windows.HorizontalAlignment.Left; add.Margin = new System.Windows.Thickness(0, 10, 0, 0);
		var panel = new StackPanel();
		panel.Children.Add(new TextBlock { Text = "Varje fil sparas som en egen PDF.", Foreground = Ui.Res("Muted"), Margin = new System.Windows.Thickness(0, 0, 0, 10) });
		panel.Children.Add(editor.View); panel.Children.Add(add); panel.Children.Add(outRow);
		if (!Dialog.Show<bool>(this, "Konvertera flera filer till PDF", panel, [new("Avbryt", false, "Btn"), new("Konvertera", true, "primary", () => editor.Files.Count > 0)], width: 640, icon: "batch")) return;

		int done = 0; string? lastOut = null; var errors = new List<string>();
		using (var busy = _feedback.Busy("Konverterar…"))
		{
			for (int i = 0; i < editor.Files.Count; i++)
			{
				string f = editor.Files[i];
				busy.Update($"Skapar PDF från {Path.GetFileName(f)}…", i / (double)editor.Files.Count);
				try
				{
					// Files that are already PDFs are skipped: they count neither as converted nor
					// as errors, but they are still part of the total in the final message.
					if (Converter.KindOf(f) == DocKind.Pdf) continue;
					var bytes = await FileToPdfBytesAsync(f);
					string o = UniquePdfPath(f, outDir);
					if (!WriteFile(o, bytes, out string? err)) throw new IOException(err!);
					lastOut = o; done++;
				}
				catch (ConversionException cex) when (cex.Code == "NO_CONVERTER") { busy.Dispose(); ShowConversionError(cex, f); return; }
				catch (Exception ex) { errors.Add($"{Path.GetFileName(f)}: {(ex is ConversionException cex2 ? cex2.Detail : ex.Message)}"); }
			}
		}
		string message = $"{done} av {editor.Files.Count} filer konverterades.";
		if (errors.Count > 0) message += " " + string.Join("; ", errors);
		// The folder action captures this local copy of the last written path.
		string? last = lastOut;
		// The folder action appears only when at least one file was written; with errors the toast
		// is a warning and uses 12 instead of 6.
		_feedback.Toast(message, errors.Count > 0 ? ToastKind.Warning : ToastKind.Success, last is null ? null : ("Visa i mapp", () => ShowInFolder(last)), errors.Count > 0 ? 12 : 6);
	}

	// ---------- Properties / help / about ----------

	private void ShowProperties()
	{
		if (S is not { } s) return;
		// Metadata always comes from the primary source's PDF, even when pages from other sources
		// have been added.
		var src = s.Sources[s.Primary].Pdf;
		// The page size is taken from the first page only; with no pages, or when Geometry returns
		// null, the row shows a dash.
		string? geom = s.Pages.Count > 0 ? s.Geometry(s.Pages[0]) is { } g ? $"{Mm(g.Width)} × {Mm(g.Height)} mm" : null : null;
		var rows = new (string Label, string? Value)[]
		{
			("Fil", s.FilePath ?? s.Name), ("Sidor", s.Pages.Count.ToString()), ("Sidstorlek", geom),
			("Titel", src.GetMeta("Title")), ("Författare", src.GetMeta("Author")), ("Skapat med", src.GetMeta("Creator")),
			("PDF-producent", src.GetMeta("Producer")), ("Skapad", Date(src.GetMeta("CreationDate"))), ("Ändrad", Date(src.GetMeta("ModDate"))),
		};
		var grid = new Grid();
		grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(140) });
		grid.ColumnDefinitions.Add(new ColumnDefinition());
		for (int i = 0; i < rows.Length; i++)
		{
			grid.RowDefinitions.Add(new RowDefinition());
			var key = Ui.Text(rows[i].Label, 13, null, Ui.Res("Muted"));
			// Null or empty values are shown as an en dash.
			var value = new TextBlock { Text = string.IsNullOrEmpty(rows[i].Value) ? "–" : rows[i].Value, TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new System.Windows.Thickness(0, 5, 0, 5) };
			Grid.SetRow(key, i); Grid.SetRow(value, i); Grid.SetColumn(value, 1);
			grid.Children.Add(key); grid.Children.Add(value);
		}
		Dialog.Show<bool>(this, "Dokumentegenskaper", grid, [new("Stäng", true, "primary")], width: 560, icon: "info");

		// Converts PDF points (1/72 inch) to whole millimetres: 595 pt gives 595 / 72 × 25.4 ≈
		// 209.9, shown as 210.
		string Mm(double pt) => Math.Round(pt / 72 * 25.4).ToString();

		string? Date(string m)
		{
			// Reads a PDF date string of the form D:YYYYMMDD with optional hour and minute and
			// shows it as "YYYY-MM-DD HH:mm"; a missing minute becomes "00", and text that does
			// not match is returned unchanged.
			Match mt = System.Text.RegularExpressions.Regex.Match(m, @"D:(\d{4})(\d{2})(\d{2})(\d{2})?(\d{2})?");
			return mt.Success ? $"{mt.Groups[1]}-{mt.Groups[2]}-{mt.Groups[3]}{(mt.Groups[4].Success ? $" {mt.Groups[4]}:{(mt.Groups[5].Success ? mt.Groups[5].Value : "00")}" : "")}" : m;
		}
	}

	private void ShowShortcuts()
	{
		// The rows are fixed text shown for reference and are not read from any key bindings.
		var rows = new (string Keys, string Action)[]
		{
			("Ctrl+O", "Öppna"), ("Ctrl+S", "Spara"), ("Ctrl+Skift+S", "Spara som"), ("Ctrl+P", "Skriv ut"),
			("Ctrl+W", "Stäng dokument"), ("Ctrl+Tab", "Nästa flik"), ("Ctrl+F", "Sök"), ("Ctrl+Z / Ctrl+Y", "Ångra / Gör om"),
			("Ctrl + / Ctrl −", "Zooma"), ("Ctrl+0", "Anpassa till bredd"), ("V", "Välj"), ("H", "Panorera (eller håll mellanslag)"),
			("U", "Markera"), ("N", "Kommentar"), ("T", "Textruta"), ("P", "Penna"), ("R", "Maskera område"),
			("Delete", "Ta bort markerat objekt"), ("Esc", "Avbryt"),
		};
		var grid = new Grid();
		grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(150) });
		grid.ColumnDefinitions.Add(new ColumnDefinition());
		for (int i = 0; i < rows.Length; i++)
		{
			grid.RowDefinitions.Add(new RowDefinition());
			// The thicker bottom border gives each key label a keycap look.
			var key = new System.Windows.Controls.Border
			{
				Background = Ui.Res("Subtle"), BorderBrush = Ui.Res("BorderStrong"), BorderThickness = new System.Windows.Thickness(1, 1, 1, 2),
				CornerRadius = new System.Windows.CornerRadius(5), Padding = new System.Windows.Thickness(6, 1, 6, 1), Margin = new System.Windows.Thickness(0, 3, 0, 3),
				HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Child = Ui.Text(rows[i].Keys, 12),
			};
			var text = Ui.Text(rows[i].Action, 13);
			Grid.SetRow(key, i); Grid.SetRow(text, i); Grid.SetColumn(text, 1);
			grid.Children.Add(key); grid.Children.Add(text);
		}
		Dialog.Show<bool>(this, "Kortkommandon", grid, [new("Stäng", true, "primary")], width: 480, icon: "info");
	}

	private void ShowAbout()
	{
		var panel = new StackPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
		panel.Children.Add(new System.Windows.Controls.Image { Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Assets/icon.png")), Width = 72, Height = 72 });
		panel.Children.Add(new TextBlock { Text = "PdfStudio", FontSize = 20, FontWeight = System.Windows.FontWeights.SemiBold, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new System.Windows.Thickness(0, 8, 0, 2) });
		// Shows three version components; when the assembly has no version, only "Version " is
		// shown.
		panel.Children.Add(new TextBlock { Text = "Version " + typeof(MainWindow).Assembly.GetName().Version?.ToString(3), Foreground = Ui.Res("Muted"), HorizontalAlignment = System.Windows.HorizontalAlignment.Center });
		panel.Children.Add(new TextBlock { Text = "Visa, skapa, markera, signera och maskera PDF-dokument.", TextAlignment = System.Windows.TextAlignment.Center, Foreground = Ui.Res("Muted"), Margin = new System.Windows.Thickness(0, 10, 0, 0) });
		panel.Children.Add(new TextBlock { Text = "Gratisprogram – fritt att använda privat och i arbetet.", TextAlignment = System.Windows.TextAlignment.Center, Foreground = Ui.Res("Muted"), Margin = new System.Windows.Thickness(0, 4, 0, 0) });
		panel.Children.Add(new TextBlock { Text = "Utvecklat av Talveto Dalmetia", TextAlignment = System.Windows.TextAlignment.Center, FontWeight = System.Windows.FontWeights.SemiBold, Margin = new System.Windows.Thickness(0, 14, 0, 0) });
		var link = new Hyperlink(new Run("ralrodex.se")) { NavigateUri = new Uri("https://ralrodex.se/program/pdfstudio/") };
		// Link clicks are passed to OpenExternally with the absolute URI rather than left to WPF
		// navigation.
		link.RequestNavigate += (_, e) => OpenExternally(e.Uri.AbsoluteUri);
		panel.Children.Add(new TextBlock(link) { TextAlignment = System.Windows.TextAlignment.Center, Margin = new System.Windows.Thickness(0, 2, 0, 0) });
		panel.Children.Add(new TextBlock { Text = "© 2026 Talveto Dalmetia", TextAlignment = System.Windows.TextAlignment.Center, Foreground = Ui.Res("Faint"), FontSize = 12, Margin = new System.Windows.Thickness(0, 10, 0, 0) });
		panel.Children.Add(new TextBlock { Text = "Bygger på PDFium (BSD) och PDFsharp (MIT).", TextAlignment = System.Windows.TextAlignment.Center, Foreground = Ui.Res("Faint"), FontSize = 12, Margin = new System.Windows.Thickness(0, 4, 0, 0) });
		Dialog.Show<bool>(this, "Om PdfStudio", panel, [new("Stäng", true, "primary")], width: 420);
	}
}
