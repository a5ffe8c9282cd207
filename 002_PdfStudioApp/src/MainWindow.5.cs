namespace PdfStudio.App;

using System.Linq;
using System.Windows;
using System.Windows.Controls;
using PdfStudio.App.Controls;
using PdfStudio.Core;
using PdfStudio.Core.Pdfium;
using PdfStudio.Core.Services;

public partial class MainWindow
{
    private sealed class dr
    {
        public string kind;
        public StackPanel panel;
        public MainWindow yn;
        public byte[] bytes;
        internal void yo(string key, string title, string desc, bool enabled = true)
        {
            // All options share the group "exp", so only one can be checked; the option whose key
            // equals kind starts selected.
            var rb = new RadioButton { GroupName = "exp", IsChecked = key == kind, IsEnabled = enabled, Margin = new Thickness(0, 4, 0, 4) };
            var sp = new StackPanel { Margin = new Thickness(4, 0, 0, 0) };
            sp.Children.Add(Ui.Text(title, 13.5, FontWeights.SemiBold, null, TextWrapping.NoWrap));
            sp.Children.Add(Ui.Text(desc, 12.5, null, Ui.Res("Muted"), TextWrapping.Wrap));
            rb.Content = sp;
            // Checking an option records its key in kind, which later decides the export.
            rb.Checked += (_, _) => kind = key;
            panel.Children.Add(rb);
        }
        internal string yp()
        {
            using var pdf = PdfiumDocument.Open(this.bytes, null);
            // Line endings are normalised to CRLF by first collapsing CRLF to LF, so existing CRLF
            // does not become CR CR LF. Pages are separated by one blank line.
            return string.Join("\r\n\r\n", Enumerable.Range(0, pdf.PageCount).Select(i => pdf.GetText(i).Text.Replace("\r\n", "\n").Replace("\n", "\r\n").TrimEnd()));
        }
    }
}
