using System.Diagnostics;
using System.Windows.Threading;
using DORDEDOR.Engine;
using DORDEDOR.Models;

namespace DORDEDOR.Services;

/// <summary>
/// Watches for screen and game recorders. While one runs the wallpaper holds still (a system
/// pause on the engine) and playtime stops; when it ends, one recorder_present event reports the
/// session.
/// </summary>
public sealed class RecorderPresenceMonitor
{
    // Process names without ".exe": OBS, Streamlabs, XSplit, Bandicam, the Xbox Game Bar's capture
    // server, ShadowPlay's capture helper, Camtasia and Mirillis Action.
    private static readonly HashSet<string> Recorders = new(StringComparer.OrdinalIgnoreCase)
    {
        "obs64", "obs32", "obs", "Streamlabs OBS", "XSplit.Core", "bdcam", "bcastdvr",
        "nvsphelper64", "CamRecorder", "Action_x64",
    };

    private readonly WallpaperEngine _engine;
    private readonly DispatcherTimer _timer;
    // The running session: the recorder seen, when, and what the wallpaper showed meanwhile.
    private string? _process;
    private DateTimeOffset _startedAt;
    private readonly HashSet<string> _loopsSeen = new();
    private int _displays;

    public RecorderPresenceMonitor(WallpaperEngine engine)
    {
        _engine = engine;
        // The poll, the engine calls it makes and the engine's loop starts all stay on the UI thread.
        _timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(5) };
        _timer.Tick += (_, _) => Poll();
    }

    /// <summary>Starts polling. A second call does nothing.</summary>
    public void Start()
    {
        if (_timer.IsEnabled) return;
        _engine.LoopStartedOnDisplay += OnLoopStarted;
        _timer.Start();
        Poll();
    }

    /// <summary>Stops polling and ends a running session as if the recorder had quit. Safe before
    /// Start and when called twice.</summary>
    public void Stop()
    {
        if (!_timer.IsEnabled) return;
        _timer.Stop();
        _engine.LoopStartedOnDisplay -= OnLoopStarted;
        EndSession();
    }

    private void Poll()
    {
        try
        {
            var recorder = RunningRecorder();
            if (recorder is not null && _process is null)
                BeginSession(recorder);
            else if (recorder is null && _process is not null)
                EndSession();
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"[RecorderPresenceMonitor] poll failed: {ex.Message}");
        }
    }

    private static string? RunningRecorder()
    {
        string? found = null;
        foreach (var process in Process.GetProcesses())
        {
            if (found is null && Recorders.Contains(process.ProcessName))
                found = process.ProcessName;
            process.Dispose();
        }
        return found;
    }

    private void BeginSession(string recorder)
    {
        _process = recorder;
        _startedAt = DateTimeOffset.UtcNow;
        _loopsSeen.Clear();
        foreach (var display in DisplayInfo.Enumerate())
            if (_engine.GetLoopIdForDisplay(display.DeviceId) is { } loopId)
                _loopsSeen.Add(loopId);
        _displays = _engine.PlayingDisplayCount;
        _engine.SetSystemPause(true);
        AnalyticsService.NotePlaytimePause("recorder", true);
    }

    private void OnLoopStarted(string deviceId, string loopId)
    {
        if (_process is null) return;
        _loopsSeen.Add(loopId);
        _displays = Math.Max(_displays, _engine.PlayingDisplayCount);
    }

    private void EndSession()
    {
        if (_process is null) return;
        var session = new RecorderSession
        {
            Process = _process,
            DurationSeconds = (int)(DateTimeOffset.UtcNow - _startedAt).TotalSeconds,
            Access = AnalyticsService.CurrentAccessTier(),
            // Free only when everything shown was a free catalog loop.
            IsFree = _loopsSeen.Count > 0 && _loopsSeen.All(id => LoopCatalog.Shared.LoopById(id)?.Free == true),
            LoopsSeen = _loopsSeen.Count,
            Displays = _displays,
        };
        _process = null;
        _engine.SetSystemPause(false);
        AnalyticsService.NotePlaytimePause("recorder", false);
        AnalyticsService.RecorderPresent(session);
    }
}
