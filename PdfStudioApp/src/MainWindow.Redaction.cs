/*
 * Redaction, OCR, password protection, signatures and stamps for the main window, each reached
 * from the UI and acting on the current session `S`. Each path starts by reading `S` and gives up
 * when it is null; OCR, protection and signature placement also give up when the session is
 * read-only. The dialogs and menus gather choices into `Settings`, the session or the viewer's
 * `Options`. Longer work runs under a `_feedback.Busy` indicator, and the view is refreshed with
 * `RenderAll` afterwards.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using PdfStudio.App.Dialogs;
using PdfStudio.Core;
using PdfStudio.App.Controls;
using PdfStudio.Core.Services;
using PdfStudio.Core.Writing;
using Media = System.Windows.Media;
using Brushes = System.Windows.Media.Brushes;

namespace PdfStudio.App;

public partial class MainWindow
{
    /// <summary>
    /// Returns true only when redactions were computed and committed; it returns false when there
    /// is no session, no marks, the dialog is cancelled, the computation yields null, or an
    /// exception occurs.
    /// </summary>
    async Task<bool> ApplyRedactionsAsync(bool skipConfirm = false)
    {
        var s = S; if (s is null) return false;
        int regions = s.RedactionCount;
        if (regions == 0)
        {
            _feedback.Toast("Inga områden är markerade för maskering.", ToastKind.Info); return false;
        }
        // Counts distinct pages among the Redact annotations, for the dialog text; for example,
        // marks on pages A, A and B give 2.
        int pageCount = s.Annots.Where(a => a.Type == AnnotType.Redact).Select(a => a.PageId).Distinct().Count();
        // The checkboxes start from the saved settings and are read further down even when no
        // dialog is shown, so a skipped confirmation reuses the stored choices.
        var meta = new CheckBox { Content = "Ta bort metadata (författare, titel, program m.m.)", IsChecked = Settings.SanitizeOnRedact };
        var js = new CheckBox { Content = "Ta bort JavaScript och bifogade filer", IsChecked = Settings.RedactRemoveJavaScript };
        var bm = new CheckBox { Content = "Ta bort bokmärken", IsChecked = Settings.RedactRemoveBookmarks };
        var remember = new CheckBox { Content = "Fråga inte igen – använd de här valen nästa gång", Margin = new Thickness(0, 12, 0, 0) };
        bool asked = false;
        // The dialog appears only when the caller does not skip it and the user has not turned
        // confirmation off; `asked` records whether it was shown, which later decides the toast.
        if (!skipConfirm && Settings.ConfirmRedaction)
        {
            asked = true;
            var panel = new StackPanel();
            panel.Children.Add(new TextBlock { Text = $"Innehållet under {regions} markeringar på {pageCount} sidor tas bort permanent. Sidorna med maskering omvandlas till bild så att text, bilder och vektorgrafik under markeringarna inte går att återskapa. Övrig text på sidorna förblir sökbar.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) });
            panel.Children.Add(new Border { Background = Ui.Res("Subtle"), BorderBrush = Ui.Res("Border"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(12, 6, 12, 6), Child = new StackPanel { Children = { meta, js, bm } } });
            panel.Children.Add(remember);
            // Cancelling or closing yields false and leaves `Settings` untouched.
            if (!Dialog.Show(this, "Verkställ maskering", panel,
                    [new DialogButton<bool>("Avbryt", false), new DialogButton<bool>("Verkställ maskering", true, "danger")], cancelValue: false, width: 520, icon: "shield")) return false;
            // The choices are saved before the work starts, so they persist even if the redaction
            // then fails.
            Settings.SanitizeOnRedact = meta.IsChecked == true;
            Settings.RedactRemoveJavaScript = js.IsChecked == true;
            Settings.RedactRemoveBookmarks = bm.IsChecked == true;
            // Ticking "remember" only disables future confirmation; leaving it unticked never
            // re-enables it.
            if (remember.IsChecked == true) Settings.ConfirmRedaction = false;
            Settings.Save();
        }
        try
        {
            DocumentSession.RedactionResult result; int applied;
            using (var busy = _feedback.Busy("Verkställer maskering…"))
            {
                // Dpi is 200 only for the exact value "normal" and 300 for anything else. The
                // JavaScript checkbox controls both JavaScript and attachment removal.
                var options = new RedactOptions
                {
                    Dpi = Settings.RedactionQuality == "normal" ? 200 : 300,
                    Sanitize = new SanitizeOptions
                    {
                        Metadata = meta.IsChecked == true,
                        JavaScript = js.IsChecked == true,
                        Attachments = js.IsChecked == true,
                        Bookmarks = bm.IsChecked == true
                    }
                };
                // The label shows the page in progress, capped at the total: with done=3 and
                // total=3 it reads "3 av 3", with a fraction of 1.0. `Math.Max` keeps a total of 0
                // from dividing by zero.
                var progress = new Progress<(int done, int total)>(p => busy.Update($"Maskerar sida {Math.Min(p.done + 1, p.total)} av {p.total}…", (double)p.done / Math.Max(1, p.total)));
                // The heavy computation runs on the thread pool, while `CommitRedactions` runs
                // after the await, back on the calling context; a null result ends the method
                // without any toast.
                result = await Task.Run(() => s.ComputeRedactions(options, progress));
                if (result is null) return false;
                s.CommitRedactions(result);
                applied = result.PageCount;
                // An Undo action and a longer 10-second toast are offered only on the path where
                // the user neither saw a dialog nor asked to skip one.
                if (asked || skipConfirm)
                    _feedback.Toast($"Maskeringen är verkställd på {applied} sidor. Spara dokumentet för att skriva det till fil.", ToastKind.Success, default, 8);
                else
                    _feedback.Toast($"Maskeringen är verkställd på {applied} sidor. Spara för att skriva till fil.", ToastKind.Success, ("Ångra", () => s.Undo()), 10);
                // Returning inside the `using` disposes the busy indicator before the method
                // exits.
                RenderAll(); return true;
            }
        }
        catch (Exception ex)
        {
            // Exceptions from computing or committing are both caught here, and the `using` has
            // already closed the busy indicator.
            _feedback.Toast("Maskeringen misslyckades: " + ex.Message, ToastKind.Error);
            return false;
        }
    }

    /// <summary>Removes pending redaction marks without applying them.</summary>
    void ClearRedactionMarks()
    {
        var s = S; if (s is null || s.RedactionCount == 0) return;
        // Removal goes through `Commit` with `ChangeKind.Annots`, so it takes the session's change
        // path like other annotation edits.
        s.Commit(ChangeKind.Annots, () => s.Annots.RemoveAll(a => a.Type == AnnotType.Redact));
    }

    /// <summary>
    /// Returns the total number of recognized words, summed over pages. It returns 0 without OCR
    /// when there is no session, the session is read-only, no engine exists or no pages qualify.
    /// `quiet` suppresses messages only; `RenderAll` still runs after a pass.
    /// </summary>
    internal async Task<int> RunOcrAsync(bool onlyPagesWithoutText = true, bool quiet = false)
    {
        var s = S; if (s is null || s.ReadOnly) return 0;
        var engine = Services.OcrService.CreateEngine();
        if (engine is null)
        {
            if (!quiet) Dialog.Info(this, "Textigenkänning (OCR)", "Windows textigenkänning är inte tillgänglig på den här datorn. Lägg till svenska (eller ett annat språk) under Inställningar → Tid och språk → Språk i Windows och försök igen.", "alert");
            return 0;
        }
        // With `onlyPagesWithoutText` false, every page is targeted; otherwise only pages for
        // which `NeedsOcr` is true.
        var targets = s.Pages.Where(p => !onlyPagesWithoutText || s.NeedsOcr(p)).ToList();
        if (targets.Count == 0)
        {
            if (!quiet) _feedback.Toast("Alla sidor har redan text – ingen textigenkänning behövs.", ToastKind.Info);
            return 0;
        }
        int done = 0, words = 0;
        using (var busy = _feedback.Busy("Känner igen text…"))
        {
            foreach (var p in targets)
            {
                // The page number is its 1-based position in the whole document, while the count
                // is within the targets; for targets on pages 2 and 5, the second step reads "sida
                // 5 (2 av 2)".
                busy.Update($"Känner igen text på sida {s.Pages.IndexOf(p) + 1} ({done + 1} av {targets.Count})…", (double)done / targets.Count);
                // A failing page is reported and skipped so the rest continue; `done` still
                // increments, so the final count includes failed pages.
                try
                {
                    // Pages are recognized one at a time, each awaited before the next starts.
                    var recognized = await Services.OcrService.RecognizePageAsync(engine, s, p);
                    s.AddOcrText(p, recognized); words += recognized.Count;
                }
                catch (Exception ex) { if (!quiet) _feedback.Toast("Textigenkänningen misslyckades på en sida: " + ex.Message, ToastKind.Warning); }
                done++;
            }
        }
        if (!quiet) _feedback.Toast($"Text kändes igen på {done} sidor ({words} ord, språk: {Services.OcrService.LanguageName(engine)}). Nu kan du söka, kopiera och maskera i dokumentet.", ToastKind.Success, null, 8);
        RenderAll();
        return words;
    }

    void ShowProtectionDialog()
    {
        // Local helper so all three password boxes share the same size and padding.
        PasswordBox Pw(string value) => new PasswordBox { Height = 34, Padding = new Thickness(8, 6, 8, 6), Password = value };
        var s = S; if (s is null || s.ReadOnly) return;
        // With no existing protection, a new `Protection` supplies the initial checkbox states.
        var current = s.Protection ?? new Protection();
        // Both boxes start with the same stored password, so reopening and pressing Apply passes
        // the match check.
        var pw1 = Pw(current.UserPassword ?? ""); var pw2 = Pw(current.UserPassword ?? "");
        var allowPrint = new CheckBox { Content = "Tillåt utskrift", IsChecked = current.AllowPrint };
        var allowCopy = new CheckBox { Content = "Tillåt kopiering av text och bilder", IsChecked = current.AllowCopy };
        var allowEdit = new CheckBox { Content = "Tillåt ändringar och kommentarer", IsChecked = current.AllowEdit };
        var owner = Pw(current.OwnerPassword ?? "");
        var error = new TextBlock { Foreground = Ui.Res("Danger"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
        var panel = new StackPanel
        {
            Children =
            {
                new TextBlock { Text = "Dokumentet krypteras med AES-256 när du sparar. Utan lösenordet går det inte att öppna. Glöm inte lösenordet – det går inte att återställa.", TextWrapping = TextWrapping.Wrap, Foreground = Ui.Res("Muted"), Margin = new Thickness(0, 0, 0, 10) },
                new TextBlock { Text = "LÖSENORD FÖR ATT ÖPPNA", Style = Ui.Style("SectionLabel"), Margin = new Thickness(0, 0, 0, 4) }, pw1,
                new TextBlock { Text = "Upprepa lösenordet", Foreground = Ui.Res("Muted"), FontSize = 12, Margin = new Thickness(0, 6, 0, 3) }, pw2,
                new TextBlock { Text = "BEGRÄNSNINGAR (VALFRITT)", Style = Ui.Style("SectionLabel") },
                allowPrint, allowCopy, allowEdit,
                new TextBlock { Text = "Behörighetslösenord för att ändra begränsningarna (lämna tomt för att använda samma lösenord)", TextWrapping = TextWrapping.Wrap, Foreground = Ui.Res("Muted"), FontSize = 12, Margin = new Thickness(0, 6, 0, 3) }, owner,
                error
            }
        };
        var buttons = new List<DialogButton<string>> { new("Avbryt", "cancel") };
        // "Ta bort skydd" is offered only when the session already has protection.
        if (s.Protection is not null) buttons.Add(new("Ta bort skydd", "remove"));
        // Returning false keeps the dialog open with the error shown. It rejects mismatched
        // passwords, both passwords empty, or a user password of 1 to 3 characters. An empty user
        // password with only an owner password is accepted, and the owner password's length is not
        // checked.
        buttons.Add(new("Använd", "ok", "primary", () =>
        {
            if (pw1.Password != pw2.Password) { error.Text = "Lösenorden stämmer inte överens."; return false; }
            if (pw1.Password.Length == 0 && owner.Password.Length == 0) { error.Text = "Ange ett lösenord."; return false; }
            if (pw1.Password.Length > 0 && pw1.Password.Length < 4) { error.Text = "Använd minst 4 tecken."; return false; }
            return true;
        }));
        var result = Dialog.Show(this, "Lösenordsskydd", panel, buttons, cancelValue: "cancel", width: 500, icon: "shield");
        if (result == "cancel") return;
        // An empty owner field becomes null, while the user password is stored even when empty.
        s.Protection = result == "remove" ? null : new Protection
        {
            UserPassword = pw1.Password,
            OwnerPassword = owner.Password.Length > 0 ? owner.Password : null,
            AllowPrint = allowPrint.IsChecked == true,
            AllowCopy = allowCopy.IsChecked == true,
            AllowEdit = allowEdit.IsChecked == true
        };
        // The change is only stored on the session and marked dirty; `Emit` with `ChangeKind.Meta`
        // notifies listeners, and nothing is written to the file here.
        s.Dirty = true; s.Emit(ChangeKind.Meta);
        RenderStatus();
        _feedback.Toast(s.Protection is null ? "Lösenordsskyddet tas bort när du sparar." : "Lösenordsskyddet läggs på när du sparar.", ToastKind.Success);
    }

    ToggleButton SignButton(Tool tool, bool ro)
    {
        // The toggle's own action is empty; the Click handler below opens the signature menu
        // instead.
        var btn = Ui.Toggle("signature", "Signera", "Skriv under dokumentet med din signatur", tool == Tool.Signature, () => { }, enabled: !ro);
        // Saved signatures show as small previews in the dropdown, next to an action
        // to create a new one.
        btn.Click += (_, _) => ShowSignatureMenu(btn);
        return btn;
    }

    void ShowSignatureMenu(FrameworkElement anchor)
    {
        var saved = SignatureStore.Load();
        // With no saved signatures, the menu is skipped and signature creation starts directly.
        if (saved.Count == 0) { CreateSignature(); return; }
        var menu = new ContextMenu { PlacementTarget = anchor, Placement = PlacementMode.Bottom };
        foreach (var sig in saved)
        {
            var preview = new Image
            {
                Source = PdfViewer.SignatureBitmap(sig.Image),
                Height = 44, MaxWidth = 220, Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Left
            };
            var item = new MenuItem
            {
                Header = new Border { Background = Brushes.White, Padding = new Thickness(6, 3, 6, 3), CornerRadius = new CornerRadius(4), Child = preview },
                ToolTip = "Klicka och placera signaturen på sidan"
            };
            // The id is copied per iteration so each item's handlers act on their own signature.
            var id = sig.Id;
            item.Click += (_, _) => { SignatureStore.Touch(id); BeginPlaceSignature(sig.Image); };
            var remove = new MenuItem { Header = "Ta bort den här signaturen", Icon = Icons.Get("trash", 15) };
            remove.Click += (_, _) => { SignatureStore.Delete(id); _feedback.Toast("Signaturen togs bort.", ToastKind.Info); };
            // Deleting is offered through a right-click menu on each preview; the open menu is not
            // rebuilt after a deletion.
            item.ContextMenu = new ContextMenu { Items = { remove } };
            menu.Items.Add(item);
        }
        menu.Items.Add(new Separator());
        var create = new MenuItem { Header = "Skapa ny signatur…", Icon = Icons.Get("plus", 15) };
        create.Click += (_, _) => CreateSignature();
        menu.Items.Add(create);
        var clear = new MenuItem { Header = "Ta bort sparade signaturer", Icon = Icons.Get("trash", 15) };
        clear.Click += (_, _) =>
        {
            if (!Dialog.Confirm(this, "Ta bort signaturer", "Alla sparade signaturer tas bort från den här datorn. Signaturer som redan finns i dokument påverkas inte.", "Ta bort", "danger", "alert")) return;
            // The list is reloaded when clicked, and each signature stored at that moment is
            // deleted one by one.
            foreach (var sig in SignatureStore.Load()) SignatureStore.Delete(sig.Id);
        };
        menu.Items.Add(clear);
        menu.IsOpen = true;
    }

    void CreateSignature()
    {
        // A null image means the dialog was dismissed. `keep` decides only whether the image is
        // stored; it is placed either way.
        var img = Dialogs.SignatureDialog.Show(this, Settings.AuthorName, out var keep);
        if (img is null) return;
        if (keep) SignatureStore.Add(img);
        BeginPlaceSignature(img);
    }

    void BeginPlaceSignature(SignatureImage img)
    {
        var s = S; if (s is null || s.ReadOnly) return;
        // The signature image is set on the viewer options before switching the tool, so the
        // Signature tool has an image to place.
        _viewer.Options.Signature = img;
        _viewer.SetTool(Tool.Signature);
        _feedback.Toast("Klicka på sidan där signaturen ska stå.", ToastKind.Info, null, 6);
    }

    void ShowStampMenu(FrameworkElement anchor)
    {
        var o = _viewer.Options;
        var menu = new ContextMenu { PlacementTarget = anchor, Placement = PlacementMode.Bottom };
        foreach (var (label, color) in Stamps.Presets)
        {
            var preset = label;
            // A preset shows as checked when its text equals the current stamp text.
            var item = new MenuItem { Header = new TextBlock { Text = preset, FontWeight = FontWeights.Bold, Foreground = Ui.Brush(color) }, IsChecked = o.StampText == preset };
            // A preset sets both text and color, then arms the Stamp tool for the next click on a
            // page.
            item.Click += (_, _) => { o.StampText = preset; o.StampColor = color; _viewer.SetTool(Tool.Stamp); _feedback.Toast("Klicka på sidan där stämpeln ska placeras.", ToastKind.Info, null, 4); };
            menu.Items.Add(item);
        }
        menu.Items.Add(new Separator());
        var custom = new MenuItem { Header = "Egen text…" };
        custom.Click += (_, _) =>
        {
            var t = Dialog.Prompt(this, "Egen stämpel", "Text i stämpeln:", o.StampText);
            if (string.IsNullOrWhiteSpace(t)) return;
            // Custom text is trimmed and upper-cased with the current culture, and always gets the
            // same fixed blue. Unlike the presets, no placement toast follows.
            o.StampText = t.Trim().ToUpper(CultureInfo.CurrentCulture);
            o.StampColor = new Rgb(0.12, 0.35, 0.85);
            _viewer.SetTool(Tool.Stamp);
        };
        menu.Items.Add(custom);
        var date = new MenuItem { Header = "Lägg till datum och namn", IsCheckable = true, IsChecked = o.StampAddDate };
        // Toggling date and name only changes the option; it does not arm the Stamp tool.
        date.Click += (_, _) => o.StampAddDate = date.IsChecked;
        menu.Items.Add(date);
        menu.IsOpen = true;
    }
}
