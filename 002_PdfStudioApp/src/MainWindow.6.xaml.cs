using System.Windows;
using Microsoft.Win32;
using PdfStudio.App.Services;
using PdfStudio.Core.Pdf;
using PdfStudio.Core.Services;
using Ext = PdfStudio.Core.Services.ExtensionMetadata;

namespace PdfStudio.App;

public partial class MainWindow : Window
{
}
