/*
 * Static helpers for building WPF elements in code. They look up theme brushes and styles in the
 * application resources, and build buttons and toggles with optional icons, text blocks, frozen
 * brushes from Rgb values and colour swatches. They also convert between WPF bitmaps and raw BGRA
 * byte arrays. With and FindVisualChildren are extension methods, used to configure an element
 * inline and to search a visual tree.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PdfStudio.Core;

namespace PdfStudio.App.Controls;

/// <summary>Byggstenar för gränssnittet som byggs i kod: temats penslar och stilar, knappar, text och bilder.</summary>
public static class Ui
{
    /// <summary>En pensel ur det aktiva temat.</summary>
    public static Brush Res(string key) => (Brush)Application.Current.FindResource(key);

    /// <summary>
    /// FindResource throws when the key is missing, and the cast fails if the resource is not a
    /// Style. Both Res and Style resolve against the theme loaded at the moment of the call.
    /// </summary>
    public static Style Style(string key) => (Style)Application.Current.FindResource(key);

    /// <summary>Knapp av sorten <paramref name="style"/>: Btn, primary, danger eller link.</summary>
    public static Button Button(string label, Action onClick, string style = "Btn", string? icon = null)
    {
        // The click handler ignores sender and arguments and just runs the action.
        var b = new Button { Style = Style(style), Content = WithIcon(icon, label, 15) };
        b.Click += (_, _) => onClick();
        return b;
    }

    public static Button Tool(string icon, string? label, string tooltip, Action onClick, bool enabled = true, bool small = false)
    {
        // Small tool buttons use a 15-unit icon instead of 18.
        var b = new Button { Style = Style("ToolButton"), Content = WithIcon(icon, label, small ? 15 : 18), ToolTip = tooltip, IsEnabled = enabled };
        b.Click += (_, _) => onClick();
        return b;
    }

    public static ToggleButton Toggle(string icon, string? label, string tooltip, bool isChecked, Action onClick, bool enabled = true)
    {
        var b = new ToggleButton { Style = Style("ToolButton"), Content = WithIcon(icon, label, 18), ToolTip = tooltip, IsChecked = isChecked, IsEnabled = enabled };
        b.Click += (_, _) => onClick();
        return b;
    }

    private static object WithIcon(string? icon, string? label, double size)
    {
        // Without an icon the content is the label, or an empty string. An icon with a null or
        // empty label is shown alone. Both together form a horizontal row with a 6-unit gap before
        // the text.
        if (icon == null) return label ?? "";
        var icn = Icons.Get(icon, size);
        if (string.IsNullOrEmpty(label)) return icn;
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(icn);
        row.Children.Add(new TextBlock { Text = label, Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
        return row;
    }

    public static TextBlock Text(string text, double size, FontWeight? weight = null, Brush? foreground = null, TextWrapping wrap = TextWrapping.NoWrap)
    {
        var t = new TextBlock { Text = text, FontSize = size, FontWeight = weight ?? FontWeights.Normal, TextWrapping = wrap };
        if (foreground != null) t.Foreground = foreground;
        return t;
    }

    public static Brush Brush(Rgb c, double opacity = 1)
    {
        // Rgb components are fractions in 0..1 scaled to bytes. For example, 0.5 gives 127.5,
        // which Math.Round rounds to even: 128.
        var b = new SolidColorBrush(Color.FromRgb((byte)Math.Round(c.R * 255), (byte)Math.Round(c.G * 255), (byte)Math.Round(c.B * 255))) { Opacity = opacity };
        // Opacity is set before Freeze, because a frozen brush is immutable. Freezing also lets it
        // be shared across threads.
        b.Freeze();
        return b;
    }

    /// <summary>
    /// The inverse of Brush, without alpha or opacity.
    /// </summary>
    public static Rgb ToRgb(Color c) => new(c.R / 255.0, c.G / 255.0, c.B / 255.0);

    /// <summary>Lodrätt streck mellan grupper i en verktygsrad.</summary>
    public static UIElement Separator() =>
        new Border { Width = 1, Margin = new Thickness(6, 4, 6, 4), Background = Res("Border") };

    /// <summary>Färgruta; den valda har en tydlig ram.</summary>
    public static Button Swatch(Rgb c, bool selected, Action onClick)
    {
        var b = new Button
        {
            Style = Style("ToolButton"), Padding = new Thickness(2),
            Content = new Border
            {
                Width = 18, Height = 18, CornerRadius = new CornerRadius(9), Background = Brush(c),
                BorderBrush = selected ? Res("Label") : Res("BorderStrong"), BorderThickness = new Thickness(selected ? 2 : 1),
            },
        };
        b.Click += (_, _) => onClick();
        return b;
    }

    public static object Icon(string name) => Icons.Get(name, 16);

    /// <summary>BGRA med rak alfa som bild.</summary>
    public static BitmapSource ToBitmap(byte[] bgra, int w, int h, double dpi)
    {
        // The stride is w*4, so the array must hold at least w*h*4 bytes in Bgra32 order.
        var bmp = BitmapSource.Create(w, h, dpi, dpi, PixelFormats.Bgra32, null, bgra, w * 4);
        bmp.Freeze();
        return bmp;
    }

    /// <summary>Varje bildruta i en bildfil som BGRA med sin upplösning, genom WPF:s avkodare.</summary>
    public static IReadOnlyList<(int W, int H, byte[] Bgra, double DpiX, double DpiY)> DecodeImage(string path)
    {
        using var stream = File.OpenRead(path);
        // OnLoad decodes the pixels while the stream is still open, before the using disposes it.
        var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        // ToList forces every frame to be converted here, inside the using. A deferred query would
        // run after the stream is closed.
        return decoder.Frames.Select(f =>
        {
            var (w, h, px) = Pixels(f);
            return (w, h, px, f.DpiX, f.DpiY);
        }).ToList();
    }

    /// <summary>Bildens pixlar som BGRA.</summary>
    public static (int W, int H, byte[] Bgra) Pixels(BitmapSource source)
    {
        // Converts any source pixel format to Bgra32, so callers get 4 bytes per pixel whatever
        // the file held.
        var bgra = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
        var px = new byte[bgra.PixelWidth * bgra.PixelHeight * 4];
        bgra.CopyPixels(px, bgra.PixelWidth * 4, 0);
        return (bgra.PixelWidth, bgra.PixelHeight, px);
    }

    /// <summary>Kör <paramref name="f"/> på elementet och lämnar tillbaka det, för att bygga i ett uttryck.</summary>
    public static T With<T>(this T x, Action<T> f)
    {
        f(x);
        return x;
    }

    public static IEnumerable<T> FindVisualChildren<T>(this DependencyObject d) where T : DependencyObject
    {
        // Depth-first: each matching child is yielded before its descendants, and matches at any
        // depth are included.
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(d); i++)
        {
            var child = VisualTreeHelper.GetChild(d, i);
            if (child is T t) yield return t;
            foreach (var c in child.FindVisualChildren<T>()) yield return c;
        }
    }
}
