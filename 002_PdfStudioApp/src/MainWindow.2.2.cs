namespace PdfStudio.App;

using System.Windows;
using System.Windows.Controls;
using PdfStudio.App.Controls;
using PdfStudio.Core;

public partial class MainWindow
{
    /// <summary>
    /// Holds a path for a deferred OpenExternally call through the owning MainWindow.
    /// </summary>
    private sealed class dt
    {
        public string p;
        public MainWindow.dr ys;
        internal void yt()
        {
            this.ys.yn.OpenExternally(p);
        }
    }
    private sealed class du
    {
        public string p;
        public MainWindow.dr yu;
        internal void yv()
        {
            this.yu.yn.OpenExternally(p);
        }
    }
    private sealed class dw
    {
        public string folder;
        public MainWindow.dr yx;
        internal void yy()
        {
            this.yx.yn.OpenExternally(folder);
        }
    }
}
