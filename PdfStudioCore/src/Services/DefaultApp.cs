/*
 * Reports whether the app is the current user's chosen handler for .pdf by reading the per-user
 * choice in the registry, and opens the system default-apps settings page. Off Windows both give
 * up at once.
 */
using System.Diagnostics;
using Microsoft.Win32;

namespace PdfStudio.Core.Services;

/// <summary>Om PdfStudio öppnar .pdf-filer i Windows, och genväg till inställningen där användaren väljer.</summary>
public static class DefaultApp
{
    /// <summary>Programmets ProgId, som installationen registrerar för .pdf.</summary>
    public const string ProgId = "PdfStudio.Document";

    public static DefaultAppState GetState()
    {
        if (!OperatingSystem.IsWindows()) return DefaultAppState.Unknown;
        try
        {
            using var choice = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\.pdf\UserChoice");
            var current = choice?.GetValue("ProgId") as string;
            // A matching user choice means Default. Otherwise, a registered ProgId means
            // NotDefault. Anything else, including a registry exception, is Unknown.
            if (string.Equals(current, ProgId, StringComparison.OrdinalIgnoreCase)) return DefaultAppState.Default;
            using var registered = Registry.ClassesRoot.OpenSubKey(ProgId);
            return registered != null ? DefaultAppState.NotDefault : DefaultAppState.Unknown;
        }
        catch { return DefaultAppState.Unknown; }
    }

    public static void OpenSettings()
    {
        if (!OperatingSystem.IsWindows()) return;
        Process.Start(new ProcessStartInfo("ms-settings:defaultapps") { UseShellExecute = true });
    }
}
