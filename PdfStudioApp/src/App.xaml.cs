using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using PdfStudio.App.Controls;
using PdfStudio.App.Dialogs;
using PdfStudio.App.Services;
using PdfStudio.Core.Services;

namespace PdfStudio.App;

public partial class App : System.Windows.Application
{
    private static Mutex? _mutex;
    private static Mutex? _appMutex;

    public Settings Settings { get; private set; } = new();
    private string PipeName => "PdfStudio-" + Environment.UserName;

    private System.Windows.Forms.NotifyIcon? _tray;
    private PrintSpoolWatcher? _spool;
    private bool _quitting;
    public MainWindow? MainWin { get; private set; }

    /// <summary>Set when the app is restarting itself after an update.
    /// The new process waits up to 15 seconds for this one to release
    /// the single-instance mutex.</summary>
    public bool RestartRequested { get; set; }

    public static new App Current => (App)System.Windows.Application.Current;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Keep running when something goes wrong: every unhandled exception
        // is logged, and one on the UI thread is surfaced to the user
        // instead of ending the program.
        DispatcherUnhandledException += (_, ex) =>
        {
            // Marking it handled keeps the dispatcher running instead of ending the app.
            ex.Handled = true;
            OnUnhandled(ex.Exception, "UI");
        };
        AppDomain.CurrentDomain.UnhandledException += (_, ex) =>
        {
            if (ex.ExceptionObject is Exception err)
                PdfStudio.App.Services.ErrorReport.Write(err, "bakgrund (programmet avslutas)");
        };
        TaskScheduler.UnobservedTaskException += (_, ex) =>
        {
            ex.SetObserved();
            PdfStudio.App.Services.ErrorReport.Write(ex.Exception, "bakgrundsuppgift");
        };

        var args = e.Args;

        _appMutex = new Mutex(false, "PdfStudioAppMutex");

        // The self-test branch returns before the single-instance mutex and pipe server, so it can
        // run beside a normal instance.
        if (args.Length >= 3 && args[0] == "--selftest")
        {
            RunSelfTest(args[1], args[2]);
            return;
        }

        // Named per user, like the pipe, so each Windows user gets one instance. When isNew is
        // false this process does not own the mutex.
        _mutex = new Mutex(true, "PdfStudio-SingleInstance-" + Environment.UserName, out var isNew);
        var restarted = args.Contains("--restarted");
        // The update restart can race the old process's exit. Wait
        // briefly for the mutex instead of handing the files to the old
        // instance and discarding them.
        if (!isNew && restarted)
        {
            // AbandonedMutexException means the old process exited without releasing the mutex;
            // ownership still passes to this thread, so it counts as acquired.
            try { isNew = _mutex.WaitOne(TimeSpan.FromSeconds(15)); }
            catch (AbandonedMutexException) { isNew = true; }
        }
        if (!isNew)
        {
            // Hand any file arguments to the running instance and quit.
            try
            {
                using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
                // Throws after 3 seconds if no server is listening; the catch below covers it.
                pipe.Connect(3000);
                // With no arguments, "--show" is sent. It starts with "--", so the receiver finds
                // no paths and no "--background", and just brings the window up. Arguments are
                // newline-joined to match the receiver's split; paths are made full here, since the
                // receiver would resolve them against its own working folder.
                var payload = Encoding.UTF8.GetBytes(string.Join("\n", args.Length > 0
                    ? args.Select(a => a.StartsWith("--") ? a : Path.GetFullPath(a)) : ["--show"]));
                pipe.Write(payload);
            }
            catch { /* the other instance may already be closing; nothing to do */ }
            Shutdown();
            return;
        }

        StartPipeServer();

        Settings = Settings.Load();
        Loc.Init(Settings.Language);
        Theme.Apply(this, Theme.ResolveDark(Settings.Theme));

        // Apply the installer's printer choice once per installer run; a
        // choice changed later within the app stays until the next
        // reinstall overrides it.
        InitPrinterAgent();
        StartSpoolWatcher();

        var (paths, background) = ParseArgs(args);

        // Only a login start with the printer agent on stays windowless; otherwise the window
        // opens.
        if (background && paths.Count == 0 && Settings.PrinterAgent)
        {
            // Started by Windows at login — wait in the tray.
            EnsureTray();
            return;
        }

        ShowMain();
        // Files passed on the command line take precedence over restoring the session.
        if (paths.Count > 0) MainWin!.OpenFilesFromShell(paths);
        else if (Settings.RestoreSession || restarted)
        {
            // A restart after an update would otherwise come up empty.
            MainWin!.RestoreSessionAsync();
        }
    }

    // ---------------------------------------------------------------
    // Failure handling
    // ---------------------------------------------------------------

    public static int UnhandledCount { get; private set; }
    public static string? LastUnhandled { get; private set; }
    public static bool IsSelfTest { get; private set; }

    private bool _showingError;

    private void OnUnhandled(Exception e, string where)
    {
        UnhandledCount++;
        LastUnhandled = e.GetType().Name + ": " + e.Message;
        var report = PdfStudio.App.Services.ErrorReport.Write(e, where);
        // The report is written for every error, but only one dialog shows at a time. Errors
        // raised while it is open are logged only.
        if (_showingError || IsSelfTest) return;
        _showingError = true;
        try
        {
            var panel = new System.Windows.Controls.StackPanel();
            panel.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = "PdfStudio stötte på ett oväntat fel men fortsätter att köra. Spara gärna det du arbetar med.",
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 10),
            });
            panel.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = e.Message,
                TextWrapping = TextWrapping.Wrap,
                Foreground = Ui.Res("Muted"), FontSize = 12.5,
            });
            if (report != null)
                panel.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = "Detaljerna har sparats i en logg.",
                    Foreground = Ui.Res("Faint"), FontSize = 12,
                    Margin = new Thickness(0, 8, 0, 0),
                });

            var reportProblem = Dialog.Show<bool>(MainWin, "Något gick fel", panel,
            [
                new PdfStudio.App.Dialogs.DialogButton<bool>("Rapportera problem…", true),
                new PdfStudio.App.Dialogs.DialogButton<bool>("Fortsätt", false, "primary"),
            ], width: 480, icon: "bug");
            if (reportProblem) MainWin?.ShowReportProblem();
        }
        catch { /* never let the error dialog itself throw */ }
        finally { _showingError = false; }
    }

    private void RunSelfTest(string outDir, string fixture)
    {
        IsSelfTest = true;
        Loc.Init(Environment.GetEnvironmentVariable("PDFSTUDIO_LANG") ?? "sv");
        // Run like a first launch so stored files can never leak into it.
        var tmpData = Path.Combine(Path.GetTempPath(), "pdfstudio-selftest-" + Guid.NewGuid().ToString("N"));
        // Must be set before MainWindow is created so data paths resolve to the fresh temp folder.
        // Settings are built in memory instead of loaded.
        Environment.SetEnvironmentVariable("PDFSTUDIO_DATA", tmpData);
        Settings = new PdfStudio.Core.Services.Settings
        {
            ShowDefaultAppBanner = false, AuthorName = "Test",
        };

        MainWin = new MainWindow();
        MainWin.Show();
        MainWin.Dispatcher.BeginInvoke(new Func<System.Threading.Tasks.Task>(async () =>
        {
            // Exit code if RunSelfTestAsync throws before returning; the finally always shuts down
            // so the test process never hangs.
            var failed = 99;
            try
            {
                failed = await MainWin.RunSelfTestAsync(outDir, Path.GetFullPath(fixture));
            }
            finally
            {
                Shutdown(failed);
            }
        }));
    }

    private static (List<string> Paths, bool Background) ParseArgs(IEnumerable<string> args)
    {
        var list = args.ToList();
        // Arguments starting with "--" are flags. Other entries that are not existing files are
        // dropped silently.
        var paths = list
            .Where(a => !a.StartsWith("--"))
            .Select(Path.GetFullPath)
            .Where(File.Exists)
            .ToList();
        return (paths, list.Contains("--background"));
    }

    private void StartPipeServer()
    {
        var thread = new Thread(() =>
        {
            while (true)
            {
                try
                {
                    // One server instance at a time. A new one is created after each client
                    // disconnects, so launches are handled one by one.
                    using var server = new NamedPipeServerStream(PipeName, PipeDirection.In,
                        1, PipeTransmissionMode.Byte);
                    server.WaitForConnection();
                    using var ms = new MemoryStream();
                    // Reads until the client closes its end, so a message is one whole connection.
                    server.CopyTo(ms);
                    var args = Encoding.UTF8.GetString(ms.ToArray())
                        .Split('\n', StringSplitOptions.RemoveEmptyEntries);
                    // This runs on the pipe thread; window work must go through the dispatcher.
                    Dispatcher.BeginInvoke(() =>
                    {
                        var (paths, background) = ParseArgs(args);
                        if (paths.Count > 0)
                        {
                            ShowMain();
                            MainWin!.OpenFilesFromShell(paths);
                        }
                        else if (!background)
                        {
                            ShowMain();
                        }
                    });
                }
                catch
                {
                    // Keeps a persistent failure, such as the pipe name being taken, from spinning
                    // the loop.
                    Thread.Sleep(500);
                }
            }
        })
        { IsBackground = true, Name = "PdfStudio pipe" };
        thread.Start();
    }

    public void ShowMain()
    {
        if (MainWin == null)
        {
            MainWin = new MainWindow();
            // ShutdownMode is OnExplicitShutdown, so closing the window never ends the app by
            // itself; each branch below decides.
            MainWin.Closed += (_, _) =>
            {
                MainWin = null;
                if (RestartRequested)
                {
                    try
                    {
                        // The new process waits up to 15 seconds for the mutex, which is released
                        // when this process exits.
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                        {
                            FileName = Environment.ProcessPath!,
                            Arguments = "--restarted",
                            UseShellExecute = false,
                        });
                    }
                    catch { }
                    _quitting = true;
                    _tray?.Dispose();
                    _tray = null;
                    Shutdown();
                    return;
                }
                // Without the printer agent, or after Quit, closing the window ends the app;
                // otherwise it stays in the tray.
                if (_quitting || !Settings.PrinterAgent)
                {
                    Shutdown();
                    return;
                }
                EnsureTray();
                if (!Settings.BackgroundHintShown)
                {
                    // Saved before the balloon shows so the hint appears once only.
                    Settings.BackgroundHintShown = true;
                    Settings.Save();
                    _tray?.ShowBalloonTip(5000,
                        Loc.T("PdfStudio körs i bakgrunden"),
                        Loc.T("PdfStudio tar emot utskrifter till skrivaren \"PdfStudio\". Avsluta via ikonen i meddelandefältet."),
                        System.Windows.Forms.ToolTipIcon.Info);
                }
            };
            MainWin.Show();
        }
        // Activate alone does not restore a minimized window.
        if (MainWin.WindowState == WindowState.Minimized)
            MainWin.WindowState = WindowState.Normal;
        MainWin.Activate();
    }

    // =================================================================
    // Printer agent
    // =================================================================

    /// <summary>Apply the installer's printer choice as soon as it is
    /// seen and remember it, so an installer re-run — which rewrites that
    /// choice — applies it, while a setting changed later within the app
    /// is preserved until then.</summary>
    private void InitPrinterAgent()
    {
        var choice = PrinterSetup.InstallerChoice();
        // Null means the installer recorded no choice. A value equal to the stored one was already
        // applied, so later in-app changes survive.
        if (choice is null || choice == Settings.InstallerPrinterChoice) return;
        Settings.InstallerPrinterChoice = choice;
        // Only "1" enables the agent; any other value disables it.
        Settings.PrinterAgent = choice == "1";
        Settings.Save();
        PrinterSetup.SetRunAtLogin(Settings.PrinterAgent);
    }

    /// <summary>Start the print spool watcher; each received job opens
    /// in the main window.</summary>
    public void StartSpoolWatcher()
    {
        if (_spool != null) return;
        // Off Windows the watcher runs only when PDFSTUDIO_SPOOL is set.
        if (!OperatingSystem.IsWindows() && Environment.GetEnvironmentVariable("PDFSTUDIO_SPOOL") == null) return;
        _spool = new PrintSpoolWatcher();
        _spool.JobReceived += file =>
        {
            Dispatcher.BeginInvoke(() =>
            {
                ShowMain();
                MainWin!.OpenPrintedJob(file);
            });
        };
        _spool.Start();
    }

    public void SetPrinterAgent(bool on)
    {
        Settings.PrinterAgent = on;
        Settings.Save();
        PrinterSetup.SetRunAtLogin(on);
        // Turning the agent on does not add a tray icon now; the icon appears when the window is
        // closed.
        if (!on) RemoveTray();
    }

    private void EnsureTray()
    {
        if (_tray != null) return;
        var iconPath = Path.Combine(AppContext.BaseDirectory, "Assets", "icon.ico");
        Icon? icon = null;
        // A missing or unreadable icon falls back to the system application icon.
        try { icon = new Icon(iconPath); } catch { }
        _tray = new System.Windows.Forms.NotifyIcon
        {
            Icon = icon ?? SystemIcons.Application,
            Text = Loc.T("PdfStudio – redo att ta emot utskrifter"),
            Visible = true,
            ContextMenuStrip = new System.Windows.Forms.ContextMenuStrip(),
        };
        _tray.ContextMenuStrip.Items.Add(Loc.T("Öppna PdfStudio"), null, (_, _) => Dispatcher.BeginInvoke(ShowMain));
        _tray.ContextMenuStrip.Items.Add(new System.Windows.Forms.ToolStripSeparator());
        _tray.ContextMenuStrip.Items.Add(Loc.T("Avsluta PdfStudio"), null, (_, _) => Dispatcher.BeginInvoke(Quit));
        _tray.MouseClick += (_, e) =>
        {
            if (e.Button == System.Windows.Forms.MouseButtons.Left) Dispatcher.BeginInvoke(ShowMain);
        };
    }

    private void RemoveTray()
    {
        if (_tray == null) return;
        _tray.Visible = false;
        _tray.Dispose();
        _tray = null;
    }

    public void Quit()
    {
        _quitting = true;
        // Closing fires the Closed handler, which sees _quitting and shuts down.
        if (MainWin != null) MainWin.Close();
        else Shutdown();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Disposes the tray so its icon does not linger in the notification area after exit.
        RemoveTray();
        _spool?.Dispose();
        base.OnExit(e);
    }
}
