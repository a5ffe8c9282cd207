/*
 * Builds a modal dialog where the user creates a signature by drawing with ink, typing a name in a
 * script font, or loading a photo, and turns the chosen input into a SignatureImage of
 * straight-alpha BGRA pixels. Show builds three panels and swaps them in one host control. Local
 * functions rebuild the tabs, font previews and colour swatches from captured shared state: mode,
 * font, picture and the canvas ink colour. That ink colour is the one colour source for all three
 * modes. Drawn and typed input pass through Render, which rasterises at three times scale and
 * un-premultiplies alpha; photos are cleaned by SignatureStore and downscaled.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PdfStudio.App.Controls;
using PdfStudio.App.Services;
using PdfStudio.Core;
using PdfStudio.Core.Services;

namespace PdfStudio.App.Dialogs;

/// <summary>Skapa en signatur på tre sätt – rita, skriv eller ladda ett foto. Allt blir en
/// transparent <c>SignatureImage</c> som kan dras på papperet.</summary>
public static class SignatureDialog
{
    // Upplösningsfaktor när signaturen renderas till bild.
    private const double Scale = 3.0;
    /// <summary>
    /// Ink choices offered as swatches; the first entry is the canvas's starting colour, and the
    /// swatch highlight compares the canvas colour against these exact values.
    /// </summary>
    private static readonly (string Name, Color Color)[] Inks =
    {
        ("Svart", Color.FromRgb(0x14, 0x14, 0x18)),
        ("Blå", Color.FromRgb(0x16, 0x34, 0x96)),
    };

    /// <summary>Signaturteckensnitt som finns installerade, i listans ordning.
    /// Finns inget av dem används Segoe UI.</summary>
    public static IReadOnlyList<string> AvailableScriptFonts()
    {
        // Names are compared ignoring case, so an installed family whose name differs only in
        // letter case still counts.
        var installed = Fonts.SystemFontFamilies.Select(f => f.Source)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Filtering ScriptFonts keeps its order, so the earliest installed entry becomes the
        // default font in Show.
        var found = ScriptFonts.Where(installed.Contains).ToList();
        // The fallback means the list is never empty, so Show can take element 0 without checking.
        if (found.Count == 0) found.Add("Segoe UI");
        return found;
    }

    /// <summary>
    /// Order is preference order: the first installed entry is preselected when typing a signature.
    /// </summary>
    private static readonly string[] ScriptFonts =
    {
        "Segoe Script",
        "Ink Free", "Lucida Handwriting", "Brush Script MT", "Segoe Print",
    };

    /// <summary>
    /// Returns the created signature, or null when the dialog is not confirmed; save always reports
    /// the checkbox, even after cancelling.
    /// </summary>
    public static SignatureImage? Show(Window owner, string defaultName, out bool save)
    {
        // ── Rita ──
        var canvas = new InkCanvas
        {
            Background = Brushes.White, Height = 190,
            DefaultDrawingAttributes = new DrawingAttributes
            {
                Color = Inks[0].Color, Width = 2.8, Height = 2.8,
                FitToCurve = true, IgnorePressure = false,
            },
            Cursor = System.Windows.Input.Cursors.Pen,
        };
        // Because it is not hit-testable, the hint sits over the canvas without blocking pen or
        // mouse input.
        var hint = new TextBlock
        {
            Text = "Skriv din signatur här med musen, pennan eller fingret",
            Foreground = Ui.Res("Faint"), HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false,
        };
        // The hint disappears after the first stroke; the clear button shows it again.
        canvas.StrokeCollected += (_, _) => hint.Visibility = Visibility.Collapsed;
        // Signaturlinje
        var baseline = new Border
        {
            BorderBrush = Ui.Res("BorderStrong"),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Margin = new(30, 0, 30, 46), VerticalAlignment = VerticalAlignment.Bottom,
            IsHitTestVisible = false,
        };
        // The Grid stacks canvas, baseline and hint in that z-order; the upper two ignore hit
        // testing so only the canvas receives ink.
        var pad = new Grid();
        pad.Children.Add(canvas);
        pad.Children.Add(baseline);
        pad.Children.Add(hint);
        var drawPanel = new StackPanel
        {
            Children =
            {
                new Border
                {
                    BorderBrush = Ui.Res("Border"), BorderThickness = new(1),
                    CornerRadius = new(6), ClipToBounds = true, Child = pad,
                },
                Ui.Button("Rensa", () => { canvas.Strokes.Clear(); hint.Visibility = Visibility.Visible; },
                    "link").With(b => b.HorizontalAlignment = HorizontalAlignment.Right),
            },
        };

        // ── Skriv ──
        var nameBox = new TextBox { Text = defaultName, Margin = new(0, 0, 0, 10) };
        // Captured by the radio-button handlers and by Result, so it always holds the last chosen
        // font.
        string font = AvailableScriptFonts()[0];
        var fontList = new StackPanel();
        // Recreates every font preview so each one shows the current name and ink colour; it runs
        // on every keystroke and colour change, and the checked state is restored by comparing
        // each family with font.
        void RebuildFonts()
        {
            fontList.Children.Clear();
            foreach (string family in AvailableScriptFonts())
            {
                string f = family;
                var rb = new RadioButton
                {
                    GroupName = "sigfont", IsChecked = font == f,
                    Margin = new(0, 2, 0, 2), VerticalContentAlignment = VerticalAlignment.Center,
                    Content = new TextBlock
                    {
                        Text = string.IsNullOrWhiteSpace(nameBox.Text) ? "Ditt namn" : nameBox.Text,
                        FontFamily = new FontFamily(f), FontSize = 30,
                        Foreground = new SolidColorBrush(canvas.DefaultDrawingAttributes.Color), Margin = new(6, 0, 0, 0),
                    },
                    ToolTip = f,
                };
                // Checking a preview is the only way font changes after its initial value.
                rb.Checked += (_, _) => font = f;
                fontList.Children.Add(rb);
            }
        }
        nameBox.TextChanged += (_, _) => RebuildFonts();
        RebuildFonts();
        var typePanel = new StackPanel
        {
            Children =
            {
                Ui.Text("Ditt namn", 12.5, foreground: Ui.Res("Muted")),
                nameBox,
                fontList,
            },
        };

        // ── Bild ──
        var preview = new Image { Height = 150, Stretch = Stretch.Uniform, Margin = new(0, 10, 0, 0) };
        var picHint = new TextBlock
        {
            Text = "Fotografera eller skanna din signatur på vitt papper. Bakgrunden tas bort automatiskt.",
            TextWrapping = TextWrapping.Wrap, Foreground = Ui.Res("Muted"),
        };
        // Holds the cleaned photo for image mode; it becomes null again when clean-up finds no
        // signature, so Result then yields null.
        SignatureImage? picture = null;
        // Filled when body loads, so the file dialog is parented to the signature dialog; before
        // that the owner window is used.
        Window? dlgWindow = null;
        var picBtn = Ui.Button("Välj bild…", () =>
        {
            var ofd = new Microsoft.Win32.OpenFileDialog { Filter = Loc.Filter("Bilder|*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff;*.gif") };
            if (ofd.ShowDialog(dlgWindow ?? owner) != true) return;
            try
            {
                // Only the first decoded frame is used, so for a multi-frame file only the first
                // frame becomes the signature.
                var (w, h, bgra, _, _) = Ui.DecodeImage(ofd.FileName)[0];
                // The current ink colour is passed so the cleaned photo matches the colour used
                // for drawing and typing.
                picture = SignatureStore.CleanUp(w, h, bgra, Ui.ToRgb(canvas.DefaultDrawingAttributes.Color), 200);
                if (picture == null)
                {
                    picHint.Text = "Ingen signatur hittades i bilden. Använd en bild med mörk text på ljus bakgrund.";
                    preview.Source = null;
                    return;
                }
                // Caps the width at 1200 pixels before the preview and the result use it.
                picture = Downscale(picture, 1200);
                preview.Source = PdfViewer.SignatureBitmap(picture);
            }
            catch (Exception ex) { picHint.Text = "Bilden kunde inte läsas: " + ex.Message; }
        }, "Btn", "image").With(b =>
        {
            b.HorizontalAlignment = HorizontalAlignment.Left;
            b.Margin = new(0, 10, 0, 0);
        });
        var picPanel = new StackPanel
        {
            Children =
            {
                picHint, picBtn,
                new Border
                {
                    Background = Brushes.White, BorderBrush = Ui.Res("Border"),
                    BorderThickness = new(1), CornerRadius = new(6),
                    Margin = new(0, 10, 0, 0), MinHeight = 120, Child = preview,
                },
            },
        };

        // ── Väljarfält ──
        string mode = "draw";
        // Shows one panel at a time, starting with the draw panel to match mode "draw".
        var host = new ContentControl { Content = drawPanel, Margin = new(0, 12, 0, 0) };
        var tabs = new StackPanel { Orientation = Orientation.Horizontal };
        // Recreates the toggles so only the active mode shows as selected. The panels themselves
        // persist, so switching modes keeps strokes, name and photo.
        void RebuildTabs()
        {
            tabs.Children.Clear();
            var modes = new[] { ("draw", "Rita", "pen"), ("type", "Skriv", "text"), ("image", "Bild", "image") };
            foreach (var (key, label, icon) in modes)
                tabs.Children.Add(Ui.Toggle(icon, label, label, mode == key, () =>
                {
                    mode = key;
                    host.Content = key switch { "type" => typePanel, "image" => picPanel, _ => drawPanel };
                    RebuildTabs();
                }).With(b => b.Margin = new(0, 0, 6, 0)));
        }
        RebuildTabs();

        // ── Färg ──
        var colors = new StackPanel { Orientation = Orientation.Horizontal, Margin = new(0, 12, 0, 0) };
        // Each swatch click sets the canvas colour and recolours existing strokes and the photo.
        // It then rebuilds the font previews and the swatches, so the highlight follows the new
        // colour.
        void RebuildColors()
        {
            colors.Children.Clear();
            colors.Children.Add(Ui.Text("Färg:", 13, foreground: Ui.Res("Muted")));
            foreach (var (name, c) in Inks)
            {
                var sw = Ui.Swatch(Ui.ToRgb(c), canvas.DefaultDrawingAttributes.Color == c, () =>
                {
                    canvas.DefaultDrawingAttributes.Color = c;
                    // Existing strokes keep their own drawing attributes, so without this earlier
                    // strokes would stay in the old colour in FromStrokes' output.
                    foreach (var s in canvas.Strokes) s.DrawingAttributes.Color = c;
                    if (picture != null)
                    {
                        // Recolor keeps every alpha byte, so the photo's shape and soft edges are
                        // preserved while the colour changes.
                        picture = Recolor(picture, Ui.ToRgb(c));
                        preview.Source = PdfViewer.SignatureBitmap(picture);
                    }
                    RebuildFonts();
                    RebuildColors();
                });
                sw.ToolTip = name;
                sw.Margin = new(8, 0, 0, 0);
                colors.Children.Add(sw);
            }
        }
        RebuildColors();

        // ── Spara här? ──
        var keep = new CheckBox
        {
            Content = "Spara signaturen så att den finns här nästa gång",
            IsChecked = true, Margin = new(0, 12, 0, 0),
        };
        var error = new TextBlock
        {
            Foreground = Ui.Res("Danger"), Margin = new(0, 8, 0, 0), Visibility = Visibility.Collapsed,
        };

        var body = new StackPanel
        {
            Children = { tabs, host, colors, keep, error },
        };

        // Dialogfönstret finns först när innehållet har laddats.
        body.Loaded += (_, _) => dlgWindow = Window.GetWindow(body);

        // Maps the active mode to its converter; a blank name in type mode, no strokes in draw
        // mode, or no cleaned photo in image mode all give null.
        SignatureImage? Result()
        {
            return mode switch
            {
                "type" when !string.IsNullOrWhiteSpace(nameBox.Text) =>
                    FromText(nameBox.Text.Trim(), font, canvas.DefaultDrawingAttributes.Color),
                "type" => null,
                "image" => picture,
                _ when canvas.Strokes.Count > 0 => FromStrokes(canvas.Strokes),
                _ => null,
            };
        }
        SignatureImage? result = null;
        // The primary button's callback stores the result and reports success; when Result is null
        // it shows a mode-specific message in error and returns false.
        bool ok = Dialog.Show(owner, "Skapa signatur", body, new[]
        {
            new DialogButton<bool>("Avbryt", false),
            new DialogButton<bool>("Använd signaturen", true, "primary", () =>
            {
                result = Result();
                if (result != null) return true;
                error.Text = mode switch { "type" => "Skriv ditt namn.", "image" => "Välj en bild med din signatur.", _ => "Rita din signatur i rutan." };
                error.Visibility = Visibility.Visible;
                return false;
            }),
        }, width: 600, icon: "signature");

        // Read after the dialog closes regardless of ok, so the caller gets the checkbox state
        // even on cancel.
        save = keep.IsChecked == true;
        return ok ? result : null;
    }

    // ---- Skapa ---------------------------------------------------- #

    /// <summary>Bygger en signatur av de ritade strecken, beskuren kring strecken
    /// med en liten marginal.</summary>
    public static SignatureImage? FromStrokes(StrokeCollection strokes)
    {
        // An empty stroke collection gives empty bounds, and the method returns null before
        // rendering anything.
        var bounds = strokes.GetBounds();
        if (bounds.IsEmpty) return null;
        var v = new DrawingVisual();
        using (var dc = v.RenderOpen())
        {
            // Shifts the strokes so their top-left lands at (6, 6). Together with the +12 on each
            // size this leaves a 6-unit margin on all sides. Example: bounds 100×50 give a 112×62
            // area, or 336×186 pixels in Render.
            dc.PushTransform(new TranslateTransform(-bounds.X + 6, -bounds.Y + 6));
            strokes.Draw(dc);
            dc.Pop();
        }
        return Render(v, bounds.Width + 12, bounds.Height + 12);
    }

    public static SignatureImage? FromText(string text, string font, Color ink)
    {
        // Text is laid out at 64 units and drawn at (10, 10); the render area adds 30 to the width
        // and 20 to the height around it.
        var ft = new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new Typeface(font), 64, new SolidColorBrush(ink), 1.0);
        var v = new DrawingVisual();
        using (var dc = v.RenderOpen()) dc.DrawText(ft, new Point(10, 10));
        var img = Render(v, ft.WidthIncludingTrailingWhitespace + 30, ft.Height + 20);
        return img;
    }

    private static SignatureImage? Render(Visual v, double w, double h)
    {
        // The 288 DPI passed below is 96 × Scale, so one visual unit covers three pixels. Ceiling
        // rounds fractional sizes up so the edges are not cut off.
        int px = (int)Math.Ceiling(w * Scale), py = (int)Math.Ceiling(h * Scale);
        // A zero-sized area cannot back a RenderTargetBitmap, so it yields null instead.
        if (px <= 0 || py <= 0) return null;
        var rtb = new RenderTargetBitmap(px, py, 288, 288, PixelFormats.Pbgra32);
        rtb.Render(v);
        // Four bytes per pixel in BGRA order; the stride is px × 4 bytes.
        var pix = new byte[px * py * 4];
        rtb.CopyPixels(pix, px * 4, 0);
        // Pbgra32 är förmultiplicerat. Signaturfilen ska ha rak alfa.
        for (int i = 0; i < pix.Length; i += 4)
        {
            int a = pix[i + 3];
            // Fully transparent and fully opaque pixels are identical in both alpha forms and need
            // no change.
            if (a is 0 or 255) continue;
            // Divides by alpha to undo premultiplication. Example: a = 128 and stored blue 10 give
            // 2550 / 128 = 19 with integer division. Min guards against results above 255.
            pix[i] = (byte)Math.Min(255, pix[i] * 255 / a);
            pix[i + 1] = (byte)Math.Min(255, pix[i + 1] * 255 / a);
            pix[i + 2] = (byte)Math.Min(255, pix[i + 2] * 255 / a);
        }
        return SignatureStore.Trim(new SignatureImage(px, py, pix));
    }

    /// <summary>Samma signatur i annan färg – för att kunna byta innan man är klar.</summary>
    private static SignatureImage Recolor(SignatureImage img, Rgb c)
    {
        // Works on a copy, so the image passed in keeps its colours. Only the B, G and R bytes are
        // overwritten with one uniform colour.
        var pix = (byte[])img.Bgra.Clone();
        for (int i = 0; i < pix.Length; i += 4)
        {
            // Rgb channels are scaled by 255, so 0.5 becomes 127.5, which Math.Round's default
            // to-even rounding turns into 128.
            pix[i] = (byte)Math.Round(c.B * 255);
            pix[i + 1] = (byte)Math.Round(c.G * 255);
            pix[i + 2] = (byte)Math.Round(c.R * 255);
        }
        return new SignatureImage(img.Width, img.Height, pix);
    }

    /// <summary>Foton från en mobil kan vara mycket stora; på sidan syns de ändå i
    /// visningsstorlek, så onödig skärpa gör bara filen större.</summary>
    private static SignatureImage Downscale(SignatureImage img, int maxWidth)
    {
        // Only shrinks: images at or below the maximum width are returned unchanged.
        if (img.Width <= maxWidth) return img;
        var src = BitmapSource.Create(img.Width, img.Height, 96, 96, PixelFormats.Bgra32,
            null, img.Bgra, img.Width * 4);
        // Both axes use the same factor to keep the aspect ratio; for example, 4000×3000 at
        // maxWidth 1200 gives 0.3 and 1200×900.
        double s = (double)maxWidth / img.Width;
        var scaled = new TransformedBitmap(src, new ScaleTransform(s, s));
        // The conversion ensures the copied pixels are Bgra32, matching what SignatureImage
        // expects, whatever format the scaled bitmap produces.
        var conv = new FormatConvertedBitmap(scaled, PixelFormats.Bgra32, null, 0);
        int w = conv.PixelWidth, h = conv.PixelHeight;
        var pix = new byte[w * h * 4];
        conv.CopyPixels(pix, w * 4, 0);
        return new SignatureImage(w, h, pix);
    }
}
