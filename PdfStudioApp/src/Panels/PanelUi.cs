using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using PdfStudio.App.Controls;
using PdfStudio.Core;

namespace PdfStudio.App.Panels;

/// <summary>Delar som sidopanelerna har gemensamt: rubrikrad, avdelare, sidrubrik och träfftext.</summary>
public static class PanelUi
{
    public static DockPanel Header(string icon, string title, Action onClose, string accentResKey)
    {
        var head = new DockPanel { Margin = new Thickness(14, 12, 8, 10) };
        var close = Ui.Tool("close", null, "Stäng", onClose, small: true);
        DockPanel.SetDock(close, Dock.Right);
        head.Children.Add(close);
        var label = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        label.Children.Add(Icons.Get(icon, 17, Ui.Res(accentResKey)));
        // The leading spaces give the gap between icon and title.
        label.Children.Add(Ui.Text("  " + title, 14.5, FontWeights.SemiBold));
        head.Children.Add(label);
        return head;
    }

    public static Border Rule() => new() { Height = 1, Background = Ui.Res("Border") };

    public static UIElement PageHeader(int pageIndex) =>
        new TextBlock { Text = $"SIDA {pageIndex + 1}", Style = Ui.Style("SectionLabel"), Margin = new Thickness(8, 12, 8, 4) };

    /// <summary>Träffen i sitt sammanhang, med själva träffen i fetstil.</summary>
    public static object HitText(SearchHit h)
    {
        var t = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        // Only the outer ends are trimmed, so spaces next to the hit stay.
        t.Inlines.Add(new Run(h.Before.TrimStart()) { Foreground = Ui.Res("Muted") });
        t.Inlines.Add(new Run(h.Text) { FontWeight = FontWeights.Bold, Background = Ui.Res("AccentSoft") });
        t.Inlines.Add(new Run(h.After.TrimEnd()) { Foreground = Ui.Res("Muted") });
        return t;
    }
}
