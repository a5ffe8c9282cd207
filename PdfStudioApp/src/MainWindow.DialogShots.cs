/*
 * Lets a self-test run through modal dialogs unattended. Each dialog is rendered to a PNG, its
 * title is logged, and the dialog is then closed.
 */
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
    /// <summary>The self-test's dialog hook: saves a screenshot of the dialog and closes it, so the
    /// test's modal dialogs do not block.</summary>
    private static void ShotDialog(System.Windows.Window w, string outDir, List<string> log, List<string> dialogShots)
    {
        try
        {
            // Forces layout so that ActualWidth and ActualHeight are valid before sizing the
            // bitmap.
            w.UpdateLayout();
            var content = (System.Windows.FrameworkElement)w.Content;
            int renderW = (int)System.Math.Ceiling(content.ActualWidth);
            int renderH = (int)System.Math.Ceiling(content.ActualHeight);
            // Each size is at least 1 because RenderTargetBitmap needs positive dimensions. At 96
            // DPI one pixel equals one device-independent unit.
            var rtb = new System.Windows.Media.Imaging.RenderTargetBitmap(System.Math.Max(1, renderW), System.Math.Max(1, renderH), 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            var bg = new System.Windows.Media.DrawingVisual();
            // The Surface fill is rendered first, so transparent parts of the content show the
            // theme background instead of transparency.
            using (var dc = bg.RenderOpen()) dc.DrawRectangle(Controls.Ui.Res("Surface"), null, new System.Windows.Rect(0, 0, renderW, renderH));
            rtb.Render(bg);
            rtb.Render(content);
            var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(rtb));
            // Only letters and digits of the title are kept, e.g. "Spara som…" becomes
            // "dialog-Sparasom". Dialogs with the same title overwrite one another.
            string name = "dialog-" + new string(w.Title.Where(char.IsLetterOrDigit).ToArray());
            using (var fs = File.Create(Path.Combine(outDir, name + ".png"))) encoder.Save(fs);
            dialogShots.Add(w.Title);
        }
        catch (System.Exception x) { log.Add("dialog screenshot failed: " + x.Message); }
        // Runs even when the screenshot failed, so the dialog always closes and ShowDialog returns
        // false.
        w.DialogResult = false;
    }
}
