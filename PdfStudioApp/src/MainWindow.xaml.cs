/*
 * Sets up the main window: it creates the viewer, two page grids, side panels and toolbars, wires
 * their events, and restores window placement from the shared settings. The toolbar builders clear
 * and refill their panels from the active session `S`, so they can be run again whenever that
 * session or its state changes. Updates flow from `AutoCheckForUpdatesAsync` or
 * `CheckForUpdatesAsync` to `ShowUpdate`, then to `InstallUpdateAsync`, which confirms unsaved
 * work, downloads the setup, saves session state, starts a helper process and quits. Closing uses
 * `_closePending` and `_closeConfirmed` to run the unsaved-work prompts after the first close is
 * cancelled, then closes a second time.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using PdfStudio.App.Controls;
using PdfStudio.App.Dialogs;
using PdfStudio.App.Panels;
using PdfStudio.App.Services;
using PdfStudio.Core;
using PdfStudio.Core.Services;
using static PdfStudio.App.Controls.Icons;

namespace PdfStudio.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Every access goes to the application-wide settings object, so values written here are the
    /// same ones other code reads, and `Save()` persists them all.
    /// </summary>
    private Settings Settings => App.Current.Settings;

    /// <summary>
    /// Null means no document is active; toolbar enablement and several handlers below test for
    /// this.
    /// </summary>
    private DocumentSession? S => _active;

    /// <summary>
    /// Builds the problem-report dialog. "logs" opens the log folder and "copy" puts the built
    /// report on the clipboard. Cancelling or closing the dialog does nothing.
    /// </summary>
    internal void ShowReportProblem()
    {
        var detail = new TextBox
        {
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            Height = 110,
            VerticalContentAlignment = VerticalAlignment.Top,
            Padding = new Thickness(8, 6, 8, 6),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        // The box is checked and enabled only when a latest log exists, so with no log the report
        // can never ask for one.
        var includeLog = new CheckBox
        {
            Content = "Ta med senaste felloggen (innehåller inga dokument)",
            IsChecked = ErrorReport.LatestLog() is not null,
            IsEnabled = ErrorReport.LatestLog() is not null
        };
        var panel = new StackPanel
        {
            Children =
            {
                new TextBlock
                {
                    Text = "Beskriv vad du gjorde och vad som hände. Rapporten innehåller också version och systeminformation, men aldrig innehållet i dina dokument.",
                    TextWrapping = TextWrapping.Wrap, Foreground = Ui.Res("Muted"),
                    Margin = new Thickness(0, 0, 0, 10)
                },
                detail,
                includeLog
            }
        };
        var choice = Dialog.Show(this, "Rapportera ett problem", panel,
            new[] { new DialogButton<string>("Avbryt", "cancel"),
                    new DialogButton<string>("Öppna loggmappen", "logs"),
                    new DialogButton<string>("Kopiera rapporten", "copy", "primary") },
            cancelValue: "cancel", width: 560, icon: "bug");
        if (choice == "logs")
        {
            // `CreateDirectory` does nothing if the folder already exists, and this ensures there
            // is a folder to open even before any log has been written.
            Directory.CreateDirectory(ErrorReport.LogDir);
            OpenExternally(ErrorReport.LogDir);
        }
        else if (choice == "copy")
        {
            // Clipboard access can fail, for example while another process holds the clipboard.
            // The failure becomes an error toast instead of an exception.
            try
            {
                // `IsChecked` is a nullable bool, and `== true` treats an indeterminate null as
                // unchecked.
                Clipboard.SetText(ErrorReport.BuildReport(detail.Text, includeLog.IsChecked == true));
                _feedback.Toast("Rapporten är kopierad. Klistra in den i ett mejl eller meddelande.",
                    ToastKind.Success, null, 7);
            }
            catch (Exception ex) { _feedback.Toast("Kunde inte kopiera: " + ex.Message, ToastKind.Error); }
        }
    }

    /// <summary>
    /// Falls back to 1.0.0 when the assembly carries no version, so the `ToString(3)` calls below
    /// always have three parts to print.
    /// </summary>
    private static Version CurrentVersion => typeof(MainWindow).Assembly.GetName().Version ?? new Version(1, 0, 0);

    // Asks once a day, quietly, and says nothing unless something newer exists.
    // Never runs during the self-test, and never without a manifest location.
    internal async Task AutoCheckForUpdatesAsync()
    {
        if (App.IsSelfTest || !Settings.AutoUpdateCheck) return;
        if (Updates.ManifestUrl(Settings).Length == 0) return;
        // The threshold is 20 hours, not 24. A check at 09:00 allows the next one from 05:00 the
        // following day.
        if ((DateTime.Now - Settings.LastUpdateCheck).TotalHours < 20) return;
        // All guards are evaluated before this wait, and the settings are not re-read after it.
        await Task.Delay(TimeSpan.FromSeconds(8));
        try
        {
            var info = await Updates.CheckAsync(Updates.ManifestUrl(Settings), CurrentVersion, Updates.FetchTextAsync);
            // The timestamp is written only after a successful check. A failed fetch throws past
            // these lines, so the next window load tries again.
            Settings.LastUpdateCheck = DateTime.Now;
            Settings.Save();
            // Null means nothing newer was found. A version the user chose to skip stays silent
            // here but is still offered by the manual check.
            if (info is null || info.Version == Settings.SkippedVersion) return;
            _feedback.Toast($"PdfStudio {info.Version} finns. Du har {CurrentVersion.ToString(3)}.",
                ToastKind.Info, ("Visa", () => ShowUpdate(info)), 15);
        }
        catch
        {
            // No connection is the common case, and it is nobody's problem.
        }
    }

    /// <summary>
    /// The manual check has no time limit and no skipped-version filter. An empty manifest location
    /// gets an explanatory dialog instead of a fetch.
    /// </summary>
    internal async Task CheckForUpdatesAsync()
    {
        var url = Updates.ManifestUrl(Settings);
        if (url.Length == 0)
        {
            Dialog.Info(this, "Uppdateringar",
                "Du har PdfStudio " + CurrentVersion.ToString(3) + ".\n\nAutomatiska uppdateringar aktiveras när PdfStudio publiceras. Då söker programmet själv efter nya versioner en gång om dagen.",
                "update");
            return;
        }
        UpdateManifest? info;
        try
        {
            // The busy indicator covers only the fetch and is disposed whether the await completes
            // or throws.
            using (_feedback.Busy("Söker efter uppdateringar…"))
                info = await Updates.CheckAsync(url, CurrentVersion, Updates.FetchTextAsync);
            Settings.LastUpdateCheck = DateTime.Now;
            Settings.Save();
        }
        catch (Exception ex)
        {
            Dialog.Info(this, "Uppdateringar", "Det gick inte att söka efter uppdateringar. Kontrollera internetanslutningen och försök igen.\n\n" + ex.Message, "alert");
            return;
        }
        if (info is null)
            Dialog.Info(this, "Uppdateringar", "Du har den senaste versionen (" + CurrentVersion.ToString(3) + ").", "update");
        else ShowUpdate(info);
    }

    /// <summary>
    /// Shows the version, optional release notes and three choices. Dismissing the dialog counts as
    /// "later", which changes nothing.
    /// </summary>
    private void ShowUpdate(UpdateManifest info)
    {
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock
        {
            Text = $"PdfStudio {info.Version} finns att hämta. Du har {CurrentVersion.ToString(3)}.",
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10)
        });
        // The notes heading appears only when there are non-blank notes, so an empty manifest
        // field leaves no dangling title.
        if (!string.IsNullOrWhiteSpace(info.Notes))
        {
            panel.Children.Add(Ui.Text("Nyheter", 12.5, FontWeights.SemiBold, Ui.Res("Muted")));
            panel.Children.Add(new TextBlock
            {
                Text = info.Notes.Trim(), TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 10), LineHeight = 20
            });
        }
        panel.Children.Add(new TextBlock
        {
            Text = "PdfStudio stängs under installationen och öppnas sedan igen med samma dokument.",
            TextWrapping = TextWrapping.Wrap, Foreground = Ui.Res("Muted"), FontSize = 12.5
        });
        var choice = Dialog.Show(this, "Ny version", panel,
            new[] { new DialogButton<string>("Hoppa över versionen", "skip"),
                    new DialogButton<string>("Senare", "later"),
                    new DialogButton<string>("Uppdatera nu", "install", "primary") },
            cancelValue: "later", width: 500, icon: "update");
        // Skipping stores the version immediately, so the automatic check stays quiet about
        // exactly this version from then on.
        if (choice == "skip") { Settings.SkippedVersion = info.Version; Settings.Save(); return; }
        // The install runs without being awaited, so this dialog method returns at once while the
        // download proceeds.
        if (choice == "install") _ = InstallUpdateAsync(info);
    }

    private async Task InstallUpdateAsync(UpdateManifest info)
    {
        // Unsaved work is asked about first, so nothing is lost behind the
        // installer's back.
        foreach (var session in _sessions.ToList())
            if (!await ConfirmCloseAsync(session)) return;

        // Assigned only inside the try. Every path that leaves the catch returns, so later code
        // sees a written file.
        string file;
        try
        {
            // The busy indicator is disposed at the end of the try block, including when the
            // download or write throws.
            using var busy = _feedback.Busy("Hämtar uppdateringen…");
            // `Progress` reports on the thread that created it. A fraction of 0.42 shows as 42
            // percent through the P0 format.
            var progress = new Progress<double>(p => busy.Update($"Hämtar uppdateringen… {p:P0}", p));
            var bytes = await Updates.DownloadAsync(info, progress, CancellationToken.None);
            // A fresh uniquely named temp folder per download keeps the setup file apart from any
            // earlier attempt.
            var folder = Directory.CreateTempSubdirectory("pdfstudio-update-").FullName;
            file = Path.Combine(folder, "PdfStudio-Setup-" + info.Version + ".exe");
            await File.WriteAllBytesAsync(file, bytes);
        }
        catch (Exception ex)
        {
            Dialog.Info(this, "Uppdateringen misslyckades", ex.Message, "alert");
            return;
        }
        // Remember what was open before this window goes away.
        SaveSessionState();

        // The helper waits for this process to exit before it starts the
        // installer, so the installer never finds the app still running.
        var relaunch = $"Wait-Process -Id {Environment.ProcessId} -Timeout 60 -ErrorAction SilentlyContinue; " +
                       "Start-Process -FilePath $env:PDFSTUDIO_SETUP -ArgumentList '/SILENT','/NORESTART','/UPDATE'";
        // The setup path reaches the script through the `PDFSTUDIO_SETUP` variable, not the
        // command text, so spaces or quotes in the path need no escaping. Errors from
        // `Wait-Process` are silenced, so the installer still starts if this process has already
        // exited or the 60-second wait runs out.
        try
        {
            // `UseShellExecute = false` is required for the `Environment` entries to reach the
            // child process.
            Process.Start(new ProcessStartInfo("powershell.exe")
            {
                ArgumentList =
                {
                    "-NoProfile", "-ExecutionPolicy", "Bypass",
                    "-WindowStyle", "Hidden", "-Command", relaunch
                },
                Environment = { ["PDFSTUDIO_SETUP"] = file },
                CreateNoWindow = true, UseShellExecute = false
            });
        }
        catch (Exception ex)
        {
            Dialog.Info(this, "Uppdateringen misslyckades", "Installationsprogrammet kunde inte startas: " + ex.Message + "\n\nDu kan köra det själv: " + file, "alert");
            return;
        }
        // Every session was confirmed above, so clearing `Dirty` keeps the quit from asking about
        // the same work again.
        foreach (var s in _sessions) s.Dirty = false;
        App.Current.Quit();
    }

    /// <summary>
    /// Modes are stored per session. With no session, or none recorded for it, the mode is `View`.
    /// </summary>
    Mode CurrentMode => S is not null && _modes.TryGetValue(S, out var m) ? m : Mode.View;

    /// <summary>
    /// Everything is created and wired before the first `RenderAll`. Viewer options come from
    /// settings, so the first render already reflects them.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        _feedback = new Feedback(Root);
        _viewer = new PdfViewer();
        _thumbs = new PageGrid(150);
        _organizerWidth = Settings.OrganizerThumbWidth;
        _organizer = new PageGrid(_organizerWidth) { ActivateOnDoubleClick = true };
        _home = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Background = Ui.Res("Bg") };

        _comments = new CommentsPanel(_viewer);
        _search = new SearchPanel(_viewer, () => SetRightPanel("none"));
        // The redact panel gets callbacks rather than values. The author name is read when needed,
        // and apply and close are routed back to this window.
        _redact = new RedactPanel(_viewer, () => NullIfEmpty(Settings.AuthorName),
            () => _ = ApplyRedactionsAsync(), () => SetRightPanel("none"));
        // A lambda rather than a copied string, so a changed author name applies without rewiring
        // the viewer.
        _viewer.Author = () => NullIfEmpty(Settings.AuthorName);
        _viewer.PageChanged += OnPageChanged;
        _viewer.ZoomChanged += () => { UpdateZoomText(); RenderStatus(); };
        _viewer.ToolChanged += RenderSubBar;
        _viewer.SignaturePlaced += () => _feedback.Toast("Signaturen är placerad. Dra för att flytta den, dra i ett hörn för att ändra storleken.",
            ToastKind.Success, null, 6);
        _viewer.AnnotSelectionChanged += () => _comments.Refresh();
        // The highlight colour is replaced only when the setting parses. A missing or malformed
        // value keeps the viewer's default.
        if (TryParseColor(Settings.HighlightColor) is { } c) _viewer.Options.Colors[Tool.Highlight] = c;
        // Unlike the highlight colour, a missing or malformed fill sets null here.
        _viewer.Options.RedactFill = TryParseColor(Settings.RedactFill);
        _viewer.Options.RedactLabel = NullIfEmpty(Settings.RedactLabel);
        _viewer.Options.RedactPreview = Settings.RedactPreview;
        _viewer.Options.DarkPages = Settings.DarkPages;
        _viewer.SetLayout(ParseLayout(Settings.PageLayout));
        // "100" is the viewer's own starting zoom; the fit modes apply once a document is laid out.
        if (Settings.DefaultZoom is "fit-width" or "fit-page") _viewer.SetZoomMode(Settings.DefaultZoom == "fit-page" ? ZoomMode.FitPage : ZoomMode.FitWidth);
        // Marks every occurrence of the selected text in the active session, clears the selection
        // and reports the count returned by `MarkAllOccurrences`.
        _viewer.RedactAllRequested += text =>
        {
            if (S is null) return;
            var n = S.MarkAllOccurrences(text, _viewer.Options.RedactFill, _viewer.Options.RedactLabel, NullIfEmpty(Settings.AuthorName));
            _viewer.ClearTextSelection();
            _feedback.Toast(n > 0
                ? $"{n} förekomster av ”{text}” markerades för maskering."
                : "Inga förekomster hittades.", n > 0 ? ToastKind.Success : ToastKind.Info);
        };

        _thumbs.Activated += i => _viewer.ScrollToPage(i);
        _thumbs.ContextRequested += (i, _) => ShowPageMenu(i);
        _thumbs.FilesDropped += (files, idx) => _ = InsertFilesAsync(files, idx);
        // The scroll is queued at Background priority, so it runs after the higher-priority work
        // queued by the mode switch, such as layout.
        _organizer.Activated += i =>
        {
            SetMode(Mode.View);
            Dispatcher.BeginInvoke(() => _viewer.ScrollToPage(i), DispatcherPriority.Background);
        };
        _organizer.ContextRequested += (i, _) => ShowPageMenu(i);
        _organizer.FilesDropped += (files, idx) => _ = InsertFilesAsync(files, idx);

        var org = new DockPanel { Background = Ui.Res("CanvasBg") };
        var infoBar = new StackPanel
            { Orientation = Orientation.Horizontal, Margin = new Thickness(28, 14, 0, 0) };
        infoBar.Children.Add(Get("info", 16, Ui.Res("Muted")));
        infoBar.Children.Add(Ui.Text("  Dra sidorna för att ändra ordning. Markera flera med Ctrl eller Skift. Släpp filer här för att infoga dem.",
            12.5, foreground: Ui.Res("Muted")));
        DockPanel.SetDock(infoBar, Dock.Top);
        org.Children.Add(infoBar);
        org.Children.Add(_organizer);

        ContentHost.Children.Add(_viewer);
        ContentHost.Children.Add(org);
        ContentHost.Children.Add(_home);
        _organizerHost = org;

        BuildFileTools();
        BuildModeBar();
        BuildRightTools();

        RestoreWindowBounds();

        Drop += OnFileDrop;
        DragOver += OnFileDragOver;
        PreviewKeyDown += OnKey;
        Loaded += (_, _) => _ = AutoCheckForUpdatesAsync();
        // Releasing Space ends the temporary hand tool. Losing focus ends it too, because the
        // key-up never arrives when Space is released in another window.
        PreviewKeyUp += (_, e) => { if (e.Key == Key.Space) _viewer.SetTempHand(false); };
        Deactivated += (_, _) => _viewer.SetTempHand(false);
        Closing += OnClosing;
        Loaded += (_, _) =>
        {
            // The default-app state is read only on Windows and only when the banner setting is
            // on. The home view is rebuilt only if no document is showing.
            if (OperatingSystem.IsWindows() && Settings.ShowDefaultAppBanner)
            {
                _defaultState = DefaultApp.GetState();
                if (_active is null) BuildHome();
            }
        };
        RenderAll();
    }

    /// <summary>
    /// Blank or whitespace-only text becomes null, and anything else is trimmed: "  ab " becomes
    /// "ab".
    /// </summary>
    private static string? NullIfEmpty(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>
    /// Empty input and any exception from `FromHex` both yield null, so callers only need a null
    /// check.
    /// </summary>
    private static Rgb? TryParseColor(string? hex)
    { try { return !string.IsNullOrEmpty(hex) ? Rgb.FromHex(hex) : null; } catch { return null; } }

    // The window reopens where it was, but never off-screen. If the remembered
    // position is gone (monitor unplugged), fall back to centring.
    private void RestoreWindowBounds()
    {
        // Size is clamped to the window minimums before the position is checked.
        var s = Settings;
        Width = Math.Max(MinWidth, s.WindowWidth);
        Height = Math.Max(MinHeight, s.WindowHeight);
        // With a virtual screen spanning 0 to 1920, the saved left edge must lie between -50 and
        // 1820 to be reused.
        double vw = SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth - 100;
        double vh = SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight - 100;
        if (!double.IsNaN(s.WindowLeft) && !double.IsNaN(s.WindowTop)
            && s.WindowLeft > SystemParameters.VirtualScreenLeft - 50 && s.WindowLeft < vw
            && s.WindowTop > SystemParameters.VirtualScreenTop - 20 && s.WindowTop < vh)
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = s.WindowLeft; Top = s.WindowTop;
        }
        else WindowStartupLocation = WindowStartupLocation.CenterScreen;
        if (s.WindowMaximized) WindowState = WindowState.Maximized;
    }

    private void SaveBounds()
    {
        var s = Settings;
        s.WindowMaximized = WindowState == WindowState.Maximized;
        // When maximized or minimized, `RestoreBounds` supplies the normal-state rectangle, so the
        // remembered size is the one to restore to.
        var rect = WindowState == WindowState.Normal ? new Rect(Left, Top, Width, Height) : RestoreBounds;
        s.WindowLeft = rect.Left; s.WindowTop = rect.Top; s.WindowWidth = rect.Width; s.WindowHeight = rect.Height;
        s.Save();
    }

    /// <summary>
    /// Window bounds are saved on every close attempt, including one that later gets cancelled.
    /// </summary>
    private void OnClosing(object? sender, CancelEventArgs e)
    {
        SaveBounds();
        // With nothing unsaved, or after the prompts below succeeded, the close proceeds and the
        // open documents are remembered.
        if (_closeConfirmed || _sessions.All(x => !x.Dirty)) { SaveSessionState(); return; }
        e.Cancel = true;
        // The close is already cancelled above. This only stops a second prompt sequence from
        // starting while one is still running.
        if (_closePending) return;
        _closePending = true;
        // A Closing handler cannot await, so the prompts run after it returns. If all succeed,
        // `Close()` re-enters this handler with `_closeConfirmed` set.
        Dispatcher.BeginInvoke(async () =>
        {
            try
            {
                // Any declined prompt ends the sequence and the window stays open. The finally
                // block still clears the flag, so a later close asks again.
                foreach (var s in _sessions.ToList())
                    if (!await ConfirmCloseAsync(s)) return;
                _closeConfirmed = true;
                Close();
            }
            finally { _closePending = false; }
        });
    }

    private void BuildFileTools()
    {
        // Enabled states are captured when the buttons are built. Undo and redo availability only
        // refresh when this method runs again, while the click actions read `S` at click time.
        FileTools.Children.Clear();
        var s = S;
        FileTools.Children.Add(Ui.Tool("open", "Öppna", "Öppna PDF eller dokument (Ctrl+O)", () => _ = OpenDialogAsync(), true));
        FileTools.Children.Add(Ui.Tool("save", "Spara", "Spara (Ctrl+S)", () => _ = SaveAsync(false), s is not null));
        FileTools.Children.Add(Ui.Tool("print", null, "Skriv ut (Ctrl+P)", () => _ = PrintAsync(), s is not null));
        FileTools.Children.Add(Ui.Tool("mail", null, "Skicka med e-post", () => _ = EmailAsync(), s is not null));
        FileTools.Children.Add(Ui.Separator());
        FileTools.Children.Add(Ui.Tool("undo", null, "Ångra (Ctrl+Z)", () => S?.Undo(), s?.CanUndo ?? false));
        FileTools.Children.Add(Ui.Tool("redo", null, "Gör om (Ctrl+Y)", () => S?.Redo(), s?.CanRedo ?? false));
    }

    private void BuildModeBar()
    {
        ModeBar.Children.Clear();
        // One segmented radio button per mode. It is checked when it matches the active session's
        // mode, and all are disabled with no document.
        foreach (var (m, label, icon) in new[]
        {
            (Mode.View, "Visa", "cursor"),
            (Mode.Comment, "Kommentera", "highlight"),
            (Mode.Redact, "Maskera", "redact"),
            (Mode.Pages, "Sidor", "fitPage")
        })
        {
            var content = new StackPanel { Orientation = Orientation.Horizontal };
            content.Children.Add(Get(icon, 16));
            content.Children.Add(new TextBlock { Text = label, Margin = new Thickness(7, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
            var btn = new RadioButton
            {
                Style = Ui.Style("SegButton"), Content = content, GroupName = "mode",
                IsChecked = S is not null && CurrentMode == m, IsEnabled = S is not null
            };
            // The redact button turns the danger colour only while redaction is the active mode.
            if (m == Mode.Redact && CurrentMode == Mode.Redact) btn.Foreground = Ui.Res("Danger");
            btn.Click += (_, _) => SetMode(m);
            ModeBar.Children.Add(btn);
        }
    }

    private void BuildRightTools()
    {
        RightTools.Children.Clear();
        // The search toggle's state mirrors `_right`, so the toolbar must be rebuilt when the
        // right panel changes.
        RightTools.Children.Add(Ui.Toggle("search", null, "Sök (Ctrl+F)", _right == "search", ToggleSearch, S is not null));
        RightTools.Children.Add(Ui.Tool("fileWord", "Skapa PDF", "Skapa PDF från Word, ODT, Excel, bilder m.m.",
            () => _ = CreatePdfDialogAsync(), true));
        // The tool's own action is empty. The menu is attached through `Click` afterwards because
        // `ShowMoreMenu` needs the button itself.
        var more = Ui.Tool("more", null, "Fler kommandon", () => { });
        more.Click += (_, _) => ShowMoreMenu(more);
        RightTools.Children.Add(more);
    }
}
