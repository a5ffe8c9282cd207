namespace PdfStudio.Core.Services;

/// <summary>Bevakar utskriftsfilen som PdfStudio-skrivaren skriver till (<see cref="AppPaths.SpoolFile"/>).
/// När ett jobb är färdigskrivet flyttas det till en egen fil, som <see cref="JobReceived"/> får.</summary>
public sealed class PrintSpoolWatcher : IDisposable
{
    public event Action<string>? JobReceived;
    private readonly string _file = AppPaths.SpoolFile;
    private Timer? _timer;
    private long _lastSize = -1;
    private int _busy;

    public void Start()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_file))!);
        _timer = new Timer(_ => Poll(), null, 0, 500);
    }

    private void Poll()
    {
        if (Interlocked.Exchange(ref _busy, 1) == 1) return;
        try
        {
            var info = new FileInfo(_file);
            var size = info.Exists ? info.Length : -1;
            // A job is taken once its size has stayed the same for one poll and the printer no
            // longer holds the file open.
            var stable = size > 0 && size == _lastSize;
            _lastSize = size;
            if (!stable) return;
            var job = Path.Combine(Directory.CreateTempSubdirectory("pdfstudio-print-").FullName, "utskrift.pdf");
            try
            {
                using (new FileStream(_file, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
                File.Move(_file, job);
            }
            catch (IOException) { return; }
            _lastSize = -1;
            JobReceived?.Invoke(job);
        }
        finally { Volatile.Write(ref _busy, 0); }
    }

    public void Dispose() => _timer?.Dispose();
}
