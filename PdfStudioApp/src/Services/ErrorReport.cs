/*
 * Writes exception details to timestamped text files in a logs folder under the app's data
 * directory, trims that folder to the newest files, and builds a plain-text problem report. Both
 * the log writer and the report builder call SystemInfo, so each carries the same environment
 * block, and the report can append the newest log. File errors are swallowed, so callers get null
 * or a shorter report instead of an exception.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using PdfStudio.Core.Services;

namespace PdfStudio.App.Services;

// Fellrapporter: fel sparas i datamappens logs\fel-ÅÅÅÅMMDD-HHmmss.txt (de 20 senaste behålls).
// Problemrapporten samlar beskrivning, version + systeminfo och vid behov senaste felloggen.
public static class ErrorReport
{
    public static string LogDir => Path.Combine(AppPaths.DataDir, "logs");

    public static string Version => typeof(ErrorReport).Assembly.GetName().Version?.ToString(3) ?? "?";

    public static string SystemInfo()
    {
        var sb = new StringBuilder();
        sb.AppendLine($"PdfStudio {Version}");
        sb.AppendLine($"Windows: {Environment.OSVersion.VersionString} ({(Environment.Is64BitOperatingSystem ? "64" : "32")}-bit)");
        sb.AppendLine($".NET: {Environment.Version}");
        sb.AppendLine($"Språk: {CultureInfo.CurrentUICulture.Name} / {CultureInfo.CurrentCulture.Name}");
        ConverterInfo info = Converter.GetInfo(false);
        // LibreOffice is shown only as present or absent, by testing its value against null.
        sb.AppendLine($"Konvertering: Word={info.Word} Excel={info.Excel} PowerPoint={info.PowerPoint} LibreOffice={info.LibreOffice != null}");
        return sb.ToString();
    }

    public static string? Write(Exception e, string where)
    {
        try
        {
            Directory.CreateDirectory(LogDir);
            // Names carry milliseconds, so two errors in the same second get files of their own.
            string path = Path.Combine(LogDir, $"fel-{DateTime.Now:yyyyMMdd-HHmmss-fff}.txt");
            File.WriteAllText(path, $"Tid: {DateTime.Now:yyyy-MM-dd HH:mm:ss}\nVar: {where}\n{SystemInfo()}\n{e}\n", Encoding.UTF8);

            // Name order equals time order because the timestamp in each name is fixed-width with
            // the year first, so skipping the first 20 leaves only older files.
            var old = new DirectoryInfo(LogDir).GetFiles("fel-*.txt")
                .OrderByDescending(f => f.Name)
                .Skip(20);
            foreach (var file in old)
            {
                // A file that cannot be deleted stays and is tried again on the next write,
                // without failing this one.
                try { file.Delete(); } catch { }
            }
            return path;
        }
        catch
        {
            return null;
        }
    }

    public static FileInfo? LatestLog()
    {
        try
        {
            return Directory.Exists(LogDir)
                ? new DirectoryInfo(LogDir).GetFiles("fel-*.txt").OrderByDescending(f => f.Name).FirstOrDefault()
                : null;
        }
        catch
        {
            return null;
        }
    }

    public static string BuildReport(string description, bool includeLatestLog)
    {
        var sb = new StringBuilder();
        sb.AppendLine("PROBLEMRAPPORT – PdfStudio");
        sb.AppendLine();
        sb.AppendLine("Beskrivning:");
        sb.AppendLine(string.IsNullOrWhiteSpace(description) ? "(ingen)" : description.Trim());
        sb.AppendLine();
        sb.AppendLine(SystemInfo());
        if (includeLatestLog)
        {
            var log = LatestLog();
            // Only a log changed within the last 14 days is attached, so one written 20 days ago
            // is left out; a failed read leaves just the heading.
            if (log != null && (DateTime.Now - log.LastWriteTime).TotalDays < 14)
            {
                sb.AppendLine("Senaste fellogg (" + log.Name + "):");
                try { sb.AppendLine(File.ReadAllText(log.FullName)); } catch { }
            }
        }
        return sb.ToString();
    }
}
