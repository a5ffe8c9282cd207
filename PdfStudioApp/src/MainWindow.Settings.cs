/*
 * Shows a modal settings dialog and writes the chosen values back into the shared Settings object.
 * Each control is built pre-filled from Settings, and the combo boxes are selected by tag. The
 * controls are then stacked under section headers and passed to Dialog.Show. Cancelling returns
 * without changing anything. Saving copies every field back and applies the theme, and if the
 * resolved language changed it shows a toast offering a restart. The background printer-agent
 * checkbox is the exception: it takes effect on click, whether or not the dialog is later saved.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using PdfStudio.App.Controls;
using PdfStudio.App.Dialogs;
using PdfStudio.App.Services;
using PdfStudio.Core.Services;

namespace PdfStudio.App;

public partial class MainWindow
{
    private void ShowSettings()
    {
        // Finds the item whose Tag equals the stored value and falls back to the first item when
        // none matches. For example, a stored theme of "sepia" selects "light". A combo that has
        // items therefore always has a selection, which the casts after saving rely on.
        static void Select(ComboBox combo, string tag) => combo.SelectedItem = combo.Items.OfType<ComboBoxItem>().FirstOrDefault(item => (string)item.Tag == tag) ?? combo.Items[0];
        // Uses three columns: the label gets 1 star, a fixed 16-pixel gap follows, and the control
        // gets 1.1 stars, so the control side is slightly wider. The label stays in column 0 by
        // default and wraps instead of pushing the control aside.
        static UIElement Row(string label, UIElement control)
        {
            var grid = new Grid { Margin = new Thickness(0, 0, 0, 12) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.1, GridUnitType.Star) });
            var text = Ui.Text(label, 13); text.TextWrapping = TextWrapping.Wrap;
            Grid.SetColumn(control, 2); grid.Children.Add(text); grid.Children.Add(control);
            return grid;
        }
        var s = Settings;
        var name = new TextBox { Text = s.AuthorName };
        // Each pair is (tag, display text). Only the tag is stored in Settings, so the tags must
        // stay stable even if the display texts change.
        var zoom = Combo(("fit-width", "Anpassa till bredd"), ("fit-page", "Anpassa till sida"), ("100", "100 %")); Select(zoom, s.DefaultZoom);
        var theme = Combo(("light", "Ljust"), ("dark", "Mörkt"), ("system", "Som Windows")); Select(theme, s.Theme);
        var lang = Combo(("", "Automatiskt (Windows)"), ("sv", "Svenska"), ("en", "English")); Select(lang, s.Language);
        var restore = new CheckBox { Content = "Öppna dokumenten från förra gången när PdfStudio startar", IsChecked = s.RestoreSession };
        var update = new CheckBox { Content = "Sök efter nya versioner automatiskt (en gång om dagen)", IsChecked = s.AutoUpdateCheck };
        // The tags must match the enum member names exactly. ToString produces those names when
        // the combo is filled, and Enum.Parse reads them back after saving, so a mismatched tag
        // would make Parse throw.
        var conv = Combo(("Auto", "Automatiskt (rekommenderas)"), ("Office", "Microsoft Office"), ("LibreOffice", "LibreOffice")); Select(conv, s.Converter.ToString());
        var quality = Combo(("high", "Hög (300 dpi)"), ("normal", "Normal (200 dpi – mindre filer)")); Select(quality, s.RedactionQuality);
        var sanitize = new CheckBox { Content = "Ta bort metadata vid maskering som standard", IsChecked = s.SanitizeOnRedact };
        var confirm = new CheckBox { Content = "Fråga innan maskering verkställs", IsChecked = s.ConfirmRedaction };
        var pdfa = new CheckBox { Content = "Skapa PDF/A (arkivformat för långtidslagring, t.ex. diarieföring)", IsChecked = s.CreatePdfA, Margin = new Thickness(0, 4, 0, 0), ToolTip = "Typsnitt bäddas in och filen följer ISO 19005. Gäller Word-dokument och LibreOffice." };

        // Vilka Office-program som finns på den här datorn.
        var info = Converter.GetInfo(true);
        var instRow = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
        instRow.Children.Add(Ui.Text("Tillgängligt på datorn: ", 12, default, Ui.Res("Muted")));
        // Each of the four programs gets a pill that is green with a check mark when present.
        // LibreOffice counts as present whenever its info value is non-null.
        foreach (var (have, label) in new[] { (info.Word, "Word"), (info.Excel, "Excel"), (info.PowerPoint, "PowerPoint"), (info.LibreOffice != null, "LibreOffice") })
        {
            instRow.Children.Add(new Border { Background = Ui.Res(have ? "SuccessSoft" : "Active"), CornerRadius = new CornerRadius(9), Padding = new Thickness(8, 1, 8, 1), Margin = new Thickness(0, 0, 6, 4),
                Child = Ui.Text((have ? "✓ " : "✕ ") + label, 11.5, foreground: Ui.Res(have ? "Success" : "Faint")) });
        }

        // PDF-skrivaren (virtuell skrivare som öppnar dokumentet i PdfStudio)
        var printerStatus = Ui.Text("…", 13, foreground: Ui.Res("Muted"));
        var printerButtons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 8) };
        var agent = new CheckBox { Content = "Starta PdfStudio i bakgrunden vid inloggning så att utskrifter tas emot", IsChecked = s.PrinterAgent };
        // Applies the change immediately instead of on Save. Cancelling the dialog does not undo
        // it, and PrinterAgent is not written in the save block below.
        agent.Click += (_, _) => App.Current.SetPrinterAgent(agent.IsChecked == true);
        RefreshPrinter(agent, printerButtons, printerStatus);

        // Standardprogram
        var appState = DefaultApp.GetState();
        // Any state other than Default or NotDefault gets the "cannot determine" text.
        var stateText = appState switch
        {
            DefaultAppState.Default => "PdfStudio är standardprogram för PDF-filer.",
            DefaultAppState.NotDefault => "PdfStudio är inte standardprogram för PDF-filer.",
            _ => "Kan inte avgöra vilket program som är standard.",
        };
        var defaultLabel = Ui.Text(stateText, 13, foreground: Ui.Res("Muted"));
        var defaultButton = Ui.Button("Gör PdfStudio till standard…", MakeDefault, "Btn", "star");
        defaultButton.HorizontalAlignment = HorizontalAlignment.Left;
        defaultButton.Margin = new Thickness(0, 10, 0, 0);

        // Reset before the first SectionLabel call so the first header of this dialog is treated
        // as the first section again.
        var firstSection = true;
        var stack = new StackPanel();
        stack.Children.Add(SectionLabel("Allmänt", ref firstSection));
        stack.Children.Add(Row("Ditt namn (visas på kommentarer)", name));
        stack.Children.Add(Row("Standardzoom", zoom));
        stack.Children.Add(Row("Utseende", theme));
        stack.Children.Add(Row("Språk / Language", lang));
        stack.Children.Add(restore);
        stack.Children.Add(update);
        stack.Children.Add(SectionLabel("Konvertering", ref firstSection));
        stack.Children.Add(Row("Konvertera Office-filer med", conv));
        stack.Children.Add(instRow);
        stack.Children.Add(pdfa);
        stack.Children.Add(SectionLabel("Maskering", ref firstSection));
        stack.Children.Add(Row("Bildkvalitet för maskerade sidor", quality));
        stack.Children.Add(sanitize);
        stack.Children.Add(confirm);
        stack.Children.Add(SectionLabel("PDF-skrivare", ref firstSection));
        stack.Children.Add(new TextBlock { Text = "Skrivaren ”PdfStudio” låter dig skapa PDF från alla program: välj Skriv ut och skrivaren PdfStudio. Dokumentet öppnas direkt här.", TextWrapping = TextWrapping.Wrap, Foreground = Ui.Res("Muted"), FontSize = 12.5, LineHeight = 19, Margin = new Thickness(0, 0, 0, 10) });
        stack.Children.Add(printerStatus);
        stack.Children.Add(printerButtons);
        stack.Children.Add(agent);
        stack.Children.Add(SectionLabel("Standardprogram", ref firstSection));
        stack.Children.Add(defaultLabel);
        stack.Children.Add(defaultButton);
        stack.Children.Add(new TextBlock { Text = "Windows öppnar inställningarna för standardappar. Välj PdfStudio för .pdf där.", TextWrapping = TextWrapping.Wrap, Foreground = Ui.Res("Faint"), FontSize = 12, Margin = new Thickness(0, 10, 0, 4) });
        // Each button carries a bool result: Avbryt is false and Spara is true. On false the
        // method returns before any setting is touched.
        if (!Dialog.Show(this, "Inställningar", stack, [new DialogButton<bool>("Avbryt", false, "Btn"), new DialogButton<bool>("Spara", true, "primary")], false, 640, "settings")) return;

        // Trims leading and trailing whitespace, so a name of only spaces is stored as an empty
        // string.
        s.AuthorName = name.Text.Trim();
        s.DefaultZoom = (string)((ComboBoxItem)zoom.SelectedItem).Tag;
        s.Converter = Enum.Parse<ConverterPreference>((string)((ComboBoxItem)conv.SelectedItem).Tag);
        s.RedactionQuality = (string)((ComboBoxItem)quality.SelectedItem).Tag;
        s.SanitizeOnRedact = sanitize.IsChecked == true;
        s.ConfirmRedaction = confirm.IsChecked == true;
        s.CreatePdfA = pdfa.IsChecked == true;
        s.RestoreSession = restore.IsChecked == true;
        s.AutoUpdateCheck = update.IsChecked == true;
        s.Save();
        var newLang = (string)((ComboBoxItem)lang.SelectedItem).Tag;
        var needRestart = Loc.Resolve(newLang) != Loc.Resolve(s.Language);
        s.Language = newLang;
        s.Save();
        // The theme is applied through SetTheme and is not assigned to s.Theme in this method.
        SetTheme((string)((ComboBoxItem)theme.SelectedItem).Tag);

        // Språket ändras först efter omstart. Omstart sker bara om användaren själv väljer det.
        if (needRestart)
            _feedback.Toast(Loc.Resolve(newLang) == "en" ? "The language changes when PdfStudio restarts." : "Språket ändras när PdfStudio startas om.", ToastKind.Info,
                (Loc.Resolve(newLang) == "en" ? "Restart now" : "Starta om nu", () => _ = RestartAsync()), 10);
    }
}
