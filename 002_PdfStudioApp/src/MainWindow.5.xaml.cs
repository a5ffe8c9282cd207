using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;
using PdfStudio.App.Controls;
using PdfStudio.App.Dialogs;
using PdfStudio.Core;
using PdfStudio.Core.Pdfium;
using PdfStudio.Core.Services;

namespace PdfStudio.App;

public partial class MainWindow : Window
{
    private sealed partial class dk
    {
        /// <summary>
        /// Adds a preset stamp annotation to page p1, using the colour of the first preset; the
        /// rectangle is in PDF points, 150 wide and 55 high.
        /// </summary>
        internal void yb()
        {
            s.Annots.Add(new Annot { PageId = p1, Type = AnnotType.Stamp, Color = Stamps.Presets[0].Item2, OverlayText = "GODKÄND\n2026-11-15 Test", Rect = new PdfRect(400, 620, 550, 675) });
        }
        internal void yc()
        {
            // The height follows the image aspect so the signature is not stretched: with Aspect 3
            // the box is 150 wide and 50 high, reaching y 500.
            s.Annots.Add(new Annot { PageId = p1, Type = AnnotType.Signature, Image = sigImg, Rect = new PdfRect(330, 450, 480, 450 + 150 / sigImg.Aspect) });
        }
        internal void yd()
        {
            // An arrow path is one flat array of x,y pairs, here from (120,380) to (260,440).
            s.Annots.Add(new Annot { PageId = p1, Type = AnnotType.Arrow, Arrow = true, Color = Rgb.Red, Width = 2, Paths = new() { new[] { 120.0, 380, 260, 440 } } });
            s.Annots.Add(new Annot { PageId = p1, Type = AnnotType.Shape, Color = Rgb.Red, Width = 2, Rect = new PdfRect(60, 440, 130, 470) });
        }
        internal void ye()
        {
            // One black highlight per search hit, with each hit rectangle turned into a quad; an
            // empty hits list adds nothing.
            s.Annots.AddRange(hits.Select(h => new Annot { PageId = h.PageId, Type = AnnotType.Highlight, Color = Rgb.Black, OverlayText = "OSL 26 kap. 1 §", Quads = h.Rects.Select(Quad.FromRect).ToList() }));
        }
        internal void yf(System.Windows.Window w)
        {
            try
            {
                // Layout must be up to date before ActualWidth and ActualHeight hold real sizes.
                w.UpdateLayout();
                var content = (System.Windows.FrameworkElement)w.Content;
                int renderW = (int)System.Math.Ceiling(content.ActualWidth);
                int renderH = (int)System.Math.Ceiling(content.ActualHeight);
                // Sizes are clamped to at least 1 pixel because RenderTargetBitmap rejects zero
                // dimensions, which a dialog not yet laid out would have.
                var rtb = new System.Windows.Media.Imaging.RenderTargetBitmap(System.Math.Max(1, renderW), System.Math.Max(1, renderH), 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                var bg = new System.Windows.Media.DrawingVisual();
                // The background is painted first so that transparent areas of the content come
                // out on the surface colour instead of transparent in the PNG.
                using (var dc = bg.RenderOpen()) dc.DrawRectangle(Controls.Ui.Res("Surface"), null, new System.Windows.Rect(0, 0, renderW, renderH));
                rtb.Render(bg);
                rtb.Render(content);
                var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
                encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(rtb));
                // Only letters and digits of the title are kept so it is usable as a file name.
                string name = "dialog-" + new string(w.Title.Where(char.IsLetterOrDigit).ToArray());
                using (var fs = File.Create(Path.Combine(xz.outDir, name + ".png"))) encoder.Save(fs);
                dialogShots.Add(w.Title);
            }
            catch (System.Exception x) { xz.log.Add("dialog screenshot failed: " + x.Message); }
            // Setting DialogResult closes the modal dialog, so the caller's ShowDialog returns.
            w.DialogResult = false;
        }
    }
}
