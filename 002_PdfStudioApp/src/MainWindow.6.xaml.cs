using System.Windows;
using Microsoft.Win32;
using PdfStudio.App.Services;
using PdfStudio.Core.Services;

namespace PdfStudio.App;

public partial class MainWindow : Window
{
}
