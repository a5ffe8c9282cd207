/*
 * Manages a virtual printer that uses the built-in Microsoft Print to PDF driver, with its port
 * set to the spool file path so prints land where the spool watcher reads them. GetStatus and
 * InstallerChoice only read the registry. Install and Uninstall build PowerShell scripts and hand
 * them to RunElevated, which asks for administrator rights and turns the exit code or a declined
 * prompt into a PrinterResult. SetRunAtLogin adds or removes a per-user Run entry that starts the
 * app with --background.
 */
using System.ComponentModel;
using System.Diagnostics;
using Microsoft.Win32;

namespace PdfStudio.Core.Services;

/// <summary>
/// Supported is false off Windows. OtherPort means the printer exists but prints to a path other
/// than this user's spool file.
/// </summary>
public sealed record PrinterStatus(bool Supported, bool Installed, bool OtherPort);
public sealed record PrinterResult(bool Ok, bool Cancelled, string Message);

/// <summary>Den virtuella skrivaren "PdfStudio": Windows drivrutin Microsoft Print to PDF på en port som är
/// utskriftsfilen (<see cref="AppPaths.SpoolFile"/>), som <see cref="PrintSpoolWatcher"/> bevakar.</summary>
public static class PrinterSetup
{
    public const string PrinterName = "PdfStudio";
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>Installationens val ("1" = skrivaren på), eller null när installationen inte har valt.</summary>
    public static string? InstallerChoice()
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\PdfStudio");
            return key?.GetValue("PrinterAgent")?.ToString();
        }
        catch { return null; }
    }

    /// <summary>Startar PdfStudio i bakgrunden vid inloggning, så att utskrifter tas emot.</summary>
    public static void SetRunAtLogin(bool on)
    {
        if (!OperatingSystem.IsWindows()) return;
        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        // The executable path is quoted so a path with spaces stays one argument. Deleting passes
        // false for throw-on-missing, so turning it off when already off does not throw.
        if (on) key.SetValue(PrinterName, $"\"{Environment.ProcessPath}\" --background");
        else key.DeleteValue(PrinterName, false);
    }

    public static PrinterStatus GetStatus()
    {
        if (!OperatingSystem.IsWindows()) return new(false, false, false);
        using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Print\Printers\" + PrinterName);
        if (key == null) return new(true, false, false);
        // The port is this user's spool file; another user's install writes somewhere this user
        // never reads.
        var port = key.GetValue("Port") as string;
        // The comparison ignores case, as Windows paths do.
        return new(true, true, !string.Equals(port, AppPaths.SpoolFile, StringComparison.OrdinalIgnoreCase));
    }

    public static PrinterResult Install()
    {
        // Single quotes are doubled because the path sits inside single-quoted PowerShell strings.
        var spool = AppPaths.SpoolFile.Replace("'", "''");
        Directory.CreateDirectory(Path.GetDirectoryName(AppPaths.SpoolFile)!);
        // An existing printer of that name is removed first, and the port is added only if
        // missing. Running Install again therefore re-creates the printer on the current spool
        // file.
        return RunElevated(
            $"if (Get-Printer -Name '{PrinterName}' -ErrorAction SilentlyContinue) {{ Remove-Printer -Name '{PrinterName}' }}; " +
            $"if (-not (Get-PrinterPort -Name '{spool}' -ErrorAction SilentlyContinue)) {{ Add-PrinterPort -Name '{spool}' }}; " +
            $"Add-Printer -Name '{PrinterName}' -DriverName 'Microsoft Print To PDF' -PortName '{spool}'");
    }

    public static PrinterResult Uninstall() =>
        RunElevated($"Remove-Printer -Name '{PrinterName}' -ErrorAction SilentlyContinue; " +
                    $"Remove-PrinterPort -Name '{AppPaths.SpoolFile.Replace("'", "''")}' -ErrorAction SilentlyContinue");

    /// <summary>Kör PowerShell som administratör; ett nej i Windows dialogruta blir Cancelled.</summary>
    private static PrinterResult RunElevated(string script)
    {
        if (!OperatingSystem.IsWindows()) return new(false, false, "PDF-skrivaren finns bara i Windows.");
        try
        {
            var psi = new ProcessStartInfo("powershell.exe",
                $"-NoProfile -NonInteractive -ExecutionPolicy Bypass -Command \"$ErrorActionPreference='Stop'; {script.Replace("\"", "\\\"")}\"")
            { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden };
            using var p = Process.Start(psi)!;
            p.WaitForExit();
            return p.ExitCode == 0 ? new(true, false, "") : new(false, false, $"PowerShell avslutades med kod {p.ExitCode}");
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223) { return new(false, true, ""); }
        catch (Exception ex) { return new(false, false, ex.Message); }
    }
}
