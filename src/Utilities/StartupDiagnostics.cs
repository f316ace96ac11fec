using System.IO;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace DORDEDOR.Utilities;

/// <summary>
/// Observability for failures that would otherwise leave no trace: the process dying abruptly
/// or silently, for example while autostarting at logon with no visible console.
///
/// This writes one record per event, flushed as it happens:
///   startup.log — phase markers. A trailing phase with nothing after it names where the
///                 process died.
///   crash.log   — the text of unhandled exceptions, plus load and type-initialisation
///                 failures seen as first-chance exceptions before startup completes.
///
/// Kept dependency-free (file I/O only) so it works from the earliest point of Main() and can be
/// called from anywhere.
/// </summary>
internal static class StartupDiagnostics
{
    /// <summary>
    /// Per-user local data folder, so logging needs no elevation and each account keeps its own
    /// logs.
    /// </summary>
    private static readonly string BaseDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DORDEDOR");

    public static readonly string StartupPath = Path.Combine(BaseDir, "startup.log");
    public static readonly string CrashPath = Path.Combine(BaseDir, "crash.log");

    private static int _startupComplete;
    private static int _initialized;

    public static void Initialize()
    {
        // Only the first call installs the handlers; repeat calls would subscribe them twice and
        // double every crash record.
        if (Interlocked.Exchange(ref _initialized, 1) != 0) return;
        // Every failure is swallowed: diagnostics must never be the thing that stops the process
        // from starting.
        try
        {
            Directory.CreateDirectory(BaseDir);
            // Rotation runs before the header is written, so a fresh session always begins at the
            // top of a small file.
            RotateIfLarge(StartupPath, 64L * 1024);
            RotateIfLarge(CrashPath, 512L * 1024);
            WriteHeader();

            // UnhandledException fires just before the process dies, so the crash record written
            // here is often the last trace left.
            AppDomain.CurrentDomain.UnhandledException += OnUnhandled;
            AppDomain.CurrentDomain.FirstChanceException += OnFirstChance;
        }
        catch { }
    }

    /// <summary>Called once the main window is up. First-chance tracing then turns off: it
    /// fires for every exception the process throws, handled or not, and by then it would only
    /// drown the startup signal in noise.</summary>
    public static void MarkStartupComplete()
    {
        // Interlocked, so the first-chance handler on any thread sees the flag through its
        // Volatile.Read.
        Interlocked.Exchange(ref _startupComplete, 1);
        Trace("startup complete; first-chance tracing reduced");
    }

    public static void Trace(string phase)
    {
        // Each line is appended with its own open and close, so everything written before an
        // abrupt death is already on disk.
        try { File.AppendAllText(StartupPath, $"[{DateTime.UtcNow:O}] [pid={Environment.ProcessId}] {phase}\n"); }
        catch { }
    }

    private static void OnUnhandled(object sender, UnhandledExceptionEventArgs e)
    {
        if (e.ExceptionObject is Exception ex) LogCrash("AppDomainEarly", ex);
    }

    /// <summary>
    /// Only exception types that typically precede a failed start (missing or bad images, failed
    /// type initialisers) are recorded, and only before startup completes.
    /// </summary>
    private static void OnFirstChance(object? sender, FirstChanceExceptionEventArgs e)
    {
        // Checked first so that, after startup, every exception in the process costs only this
        // flag read.
        if (Volatile.Read(ref _startupComplete) != 0) return;
        var ex = e.Exception;
        if (ex is DllNotFoundException or FileNotFoundException
            or BadImageFormatException or TypeInitializationException)
            LogCrash("FirstChance", ex);
    }

    private static void LogCrash(string source, Exception ex)
    {
        try
        {
            // Type and message come first for grepping, the full ToString (stack and inner
            // exceptions) follows, and "---" separates records.
            var rec = $"[{DateTime.UtcNow:O}] [{source}] [pid={Environment.ProcessId}] {ex.GetType().FullName}: {ex.Message}\n{ex}\n---\n";
            File.AppendAllText(CrashPath, rec);
        }
        catch { }
    }

    private static void WriteHeader()
    {
        try
        {
            // GetEntryAssembly can be null in some hosts, so every use of it below stays
            // null-tolerant.
            var asm = System.Reflection.Assembly.GetEntryAssembly()?.GetName();
            var header =
                $"=== DORDEDOR startup {DateTime.UtcNow:O} ===\n" +
                $"  ver:     {asm?.Version}\n" +
                $"  pid:     {Environment.ProcessId}\n" +
                $"  os:      {RuntimeInformation.OSDescription} ({RuntimeInformation.OSArchitecture})\n" +
                $"  runtime: {RuntimeInformation.FrameworkDescription}\n" +
                $"  exe:     {Environment.ProcessPath}\n" +
                $"  cmdline: {Environment.CommandLine}\n";
            File.AppendAllText(StartupPath, header);
        }
        catch { }
    }

    /// <summary>
    /// Keeps a single previous generation: with a 64 KB limit, startup.log and startup.log.prev
    /// together stay near 128 KB.
    /// </summary>
    private static void RotateIfLarge(string path, long maxBytes)
    {
        try
        {
            var fi = new FileInfo(path);
            // A missing file, or one at exactly the limit, is left alone.
            if (!fi.Exists || fi.Length <= maxBytes) return;
            var archive = path + ".prev";
            // The old archive is deleted first so the move always has a free target.
            if (File.Exists(archive)) File.Delete(archive);
            File.Move(path, archive);
        }
        catch { }
    }
}
