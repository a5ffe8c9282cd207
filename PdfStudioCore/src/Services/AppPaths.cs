namespace PdfStudio.Core.Services;

/// <summary>Sökvägar som behöver skrivbar plats. Kan åsidosättas via miljövariabler.</summary>
public static class AppPaths
{
    /// <summary>Datamapp för inställningar, mallar och historik. Skapas vid behov.</summary>
    public static string DataDir
    {
        get
        {
            string? dir = Environment.GetEnvironmentVariable("PDFSTUDIO_DATA");
            // An empty variable is treated like an unset one and falls back to the per-user
            // roaming folder.
            if (string.IsNullOrEmpty(dir))
                dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PdfStudio");
            // The folder is created on every read, so callers can write into it directly.
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    /// <summary>Mellanlagringsfil för utskrift.</summary>
    public static string SpoolFile
    {
        get
        {
            string? over = Environment.GetEnvironmentVariable("PDFSTUDIO_SPOOL");
            // An override is returned as given; unlike DataDir, no folder is created for the spool
            // file.
            if (!string.IsNullOrEmpty(over)) return over;
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PdfStudio", "Utskrift", "utskrift.pdf");
        }
    }
}
