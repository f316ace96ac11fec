using System.IO;
using System.Text;
using System.Windows.Threading;
using DORDEDOR.Utilities;

namespace DORDEDOR.Engine;

public readonly record struct DisplayCoverage(string DeviceId, string? CoveredBy);

/// <summary>
/// Emit-on-change occlusion diagnostics (opt-in: presence of the
/// %AppData%\DORDEDOR\qa-occlusion-log flag file, checked once at monitor start).
/// The monitor, not this type, writes log lines.
/// Anti-spam: a changed line always passes; an UNCHANGED line is rate-limited to one
/// every <see cref="HeartbeatTicks"/> monitor ticks (a 30s heartbeat at 2s ticks),
/// so an idle session costs O(1) log lines per 30s.
/// </summary>
public sealed class OcclusionDiag
{
    /// <summary>
    /// This value times the 2s timer interval gives the 30s heartbeat.
    /// </summary>
    public const int HeartbeatTicks = 15;
    private string? _last;
    private int _sinceEmit;

    /// <summary>line to log, or null when unchanged and still inside the heartbeat window.</summary>
    public string? Next(string line)
    {
        // Because of the && short-circuit, the counter only advances on repeats. An unchanged line
        // returns null 14 times and is emitted on the 15th, and any change emits at once and
        // resets the count.
        if (line == _last && ++_sinceEmit < HeartbeatTicks)
            return null;
        _sinceEmit = 0;
        _last = line;
        return line;
    }

    /// <summary>
    /// quns uses the SHQueryUserNotificationState numbering
    /// (Windows.Win32.UI.Shell): 1 NOT_PRESENT, 2 BUSY, 3 RUNNING_D3D_FULL_SCREEN,
    /// 4 PRESENTATION_MODE, 5 ACCEPTS_NOTIFICATIONS, 6 QUIET_TIME, 7 APP.
    /// "?" = the query failed (stored sentinel -1).
    /// </summary>
    public static string Format(int quns, string foregroundClass, IReadOnlyList<DisplayCoverage> displays)
    {
        var parts = string.Join(" ", displays.Select(d => $"{d.DeviceId}={d.CoveredBy ?? "clear"}"));
        return $"quns={quns}({QunsName(quns)}) fg={foregroundClass} {parts}";
    }

    /// <summary>
    /// Any value not listed, including the -1 failure sentinel, prints as "?".
    /// </summary>
    private static string QunsName(int quns) => quns switch
    {
        1 => "NOT_PRESENT", 2 => "BUSY", 3 => "D3D_FULL_SCREEN",
        4 => "PRESENTATION_MODE", 5 => "ACCEPTS_NOTIFICATIONS", 6 => "QUIET_TIME", 7 => "APP",
        _ => "?",
    };
}

/// <summary>
/// Polls window coverage on a background timer and toggles per-display
/// occlusion pauses on WallpaperEngine. Display geometry comes from
/// DisplayInfo.
///
/// A display counts as covered when a visible, top-level window's outer rect
/// contains the display bounds within a 2px tolerance — i.e. it actually covers
/// the screen. Excluded from the scan: the shell window, the shell-layer windows
/// (Progman/WorkerW), click-through (transparent) overlays, minimized windows,
/// DWM-cloaked UWP windows, and windows with empty titles.
///
/// A second, additive pass reads SHQueryUserNotificationState: some full-screen
/// D3D titles need not present a rect ⊇ screen or be consistently returned by
/// EnumWindows. So when geometry left a display uncovered and the quns signal says
/// a foreground D3D full-screen app (RUNNING_D3D_FULL_SCREEN) or a busy full-screen
/// mode (BUSY / PRESENTATION_MODE) is active, the foreground window's rect is tested
/// against each display — never while the shell owns the foreground (wallpaper),
/// and never while one of our own windows owns it. The geometry pass still wins if
/// it already covered the display.
/// </summary>
public sealed class OcclusionMonitor
{
    private const int DWMWA_CLOAKED = 14;
    private const int GWL_EXSTYLE = -20;
    private const int WS_EX_TRANSPARENT = 32;
    private const int QUNS_BUSY = 2;
    private const int QUNS_RUNNING_D3D_FULL_SCREEN = 3;
    private const int QUNS_PRESENTATION_MODE = 4;

    private delegate bool EnumWindowsProc(nint hWnd, nint lParam);

    private struct RECT
    {
        public int Left, Top, Right, Bottom;
    }

    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetWindowRect")]
    private static extern bool GetWindowRect(nint hWnd, out RECT rect);

    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetWindowTextLength",
        CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern int GetWindowTextLength(nint hWnd);

    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "EnumWindows")]
    private static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, nint lParam);

    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "IsWindowVisible")]
    private static extern bool IsWindowVisible(nint hWnd);

    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "IsIconic")]
    private static extern bool IsIconic(nint hWnd);

    [System.Runtime.InteropServices.DllImport("dwmapi.dll", EntryPoint = "DwmGetWindowAttribute")]
    private static extern int DwmGetWindowAttribute(nint hwnd, int attr, out int value, int size);

    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetWindowLong")]
    private static extern int GetWindowLong(nint hWnd, int nIndex);

    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetForegroundWindow")]
    private static extern nint GetForegroundWindow();

    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetShellWindow")]
    private static extern nint GetShellWindow();

    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetClassName",
        CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern int GetClassName(nint hWnd, StringBuilder lpClassName, int nMaxCount);

    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
    private static extern uint GetWindowThreadProcessId(nint hWnd, out uint processId);

    [System.Runtime.InteropServices.DllImport("shell32.dll", EntryPoint = "SHQueryUserNotificationState")]
    private static extern int SHQueryUserNotificationState(out int state);

    // the desktop layer (Progman/WorkerW) — never user content — excluded by class
    private static bool IsShellClass(nint hwnd)
        => ClassNameOf(hwnd) is "Progman" or "WorkerW";

    // our own windows are not the user's content
    private static bool IsOwnProcess(nint hwnd)
        => GetWindowThreadProcessId(hwnd, out var pid) != 0 && pid == (uint)Environment.ProcessId;

    // transparent overlays must never count as coverage
    private static bool IsClickThrough(nint hwnd)
        => (GetWindowLong(hwnd, GWL_EXSTYLE) & WS_EX_TRANSPARENT) != 0;

    private static string ClassNameOf(nint hwnd)
    {
        var sb = new StringBuilder(64);
        var n = GetClassName(hwnd, sb, sb.Capacity);
        return n > 0 ? sb.ToString() : "";
    }

    private readonly WallpaperEngine _engine;
    private readonly DispatcherTimer _timer;
    private OcclusionDiag? _diag;

    // opt-in scrutiny (%AppData%\DORDEDOR\qa-occlusion-log): which windows cover which display.
    private static readonly string QaLogFlagPath = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "DORDEDOR", "qa-occlusion-log");

    public OcclusionMonitor(WallpaperEngine engine)
    {
        _engine = engine;
        _timer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromSeconds(2)
        };
        // The handler runs on the dispatcher, so Tick and the engine calls it makes stay on the UI
        // thread.
        _timer.Tick += (_, _) => Tick();
    }

    public void Start()
    {
        // The flag is read only here. Creating or deleting the file while running has no effect
        // until the next Start. A failure leaves diagnostics off and does not block startup.
        try { if (File.Exists(QaLogFlagPath)) { _diag = new OcclusionDiag(); Trace("armed (qa-occlusion-log present)"); } }
        catch { }
        _engine.PlaybackStateChanged += OnPlaybackStateChanged;
        // The timer runs only while something is playing. The PlaybackStateChanged subscription
        // keeps it in step after this.
        SyncTimer();
    }

    private static void Trace(string msg)
    {
        try { StartupDiagnostics.Trace($"[occlusion] {msg}"); } catch { }
    }

    public void Stop()
    {
        _engine.PlaybackStateChanged -= OnPlaybackStateChanged;
        _timer.Stop();
    }

    private void OnPlaybackStateChanged()
    {
        // PlaybackStateChanged can fire off the UI thread, but the timer's state is
        // owned by the dispatcher. Re-enter via BeginInvoke so the timer state stays
        // on the dispatcher while the play/stop decision stays current (IsPlaying is
        // read when the queued action runs, not when the event fired).
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // With no Application (dispatcher null) or when already on the dispatcher, the timer is
        // synced inline.
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(SyncTimer);
            return;
        }
        SyncTimer();
    }

    private void SyncTimer()
    {
        if (_engine.IsPlaying && !_timer.IsEnabled)
            _timer.Start();
        else if (!_engine.IsPlaying && _timer.IsEnabled)
            _timer.Stop();
    }

    private void Tick()
    {
        // This guards a tick that was already queued when playback stopped.
        if (!_engine.IsPlaying)
            return;

        var displays = DisplayInfo.Enumerate();
        // With no displays, existing occlusion pauses are left untouched.
        if (displays.Count == 0)
            return;

        // one pass computes the covered set (shared with the diag line so the scan
        // runs once, not twice, when diagnostics are armed)
        var covered = ComputeCoveredDisplays(displays, diag: _diag != null,
            out var quns, out var foregroundClass);

        if (_diag is not null)
        {
            var line = OcclusionDiag.Format(quns, foregroundClass,
                displays.Select(d => new DisplayCoverage(d.DeviceId, covered.TryGetValue(d.DeviceId, out var w) ? w : null)).ToList());
            if (_diag.Next(line) is { } emit)
                Trace(emit);
        }

        // Pauses are only toggled when the state differs, so steady coverage causes no repeated
        // engine calls.
        foreach (var display in displays)
        {
            var isCovered = covered.ContainsKey(display.DeviceId);
            var isPaused = _engine.IsOcclusionPaused(display.DeviceId);
            if (isCovered && !isPaused)
                _engine.SetOcclusionPaused(display.DeviceId, true);
            else if (!isCovered && isPaused)
                _engine.SetOcclusionPaused(display.DeviceId, false);
        }
    }

    /// <summary>
    /// Returns displayId → coveredBy ("window" or "fullscreen"), keyed by DeviceId
    /// because multiple monitors can share one DeviceName (phantom mirrors / cloned
    /// monitors).
    /// Also fills <paramref name="quns"/> (SHQueryUserNotificationState) and
    /// <paramref name="foregroundClass"/> for the opt-in diagnostic line
    /// (<paramref name="diag"/> forces that query even when geometry already
    /// covered every display).
    /// </summary>
    private static Dictionary<string, string> ComputeCoveredDisplays(
        IReadOnlyList<DisplayDescriptor> displays, bool diag,
        out int quns, out string foregroundClass)
    {
        // These stay -1 and "" when the fullscreen pass is skipped.
        quns = -1;
        foregroundClass = "";
        // device ids compare case-insensitively
        var covered = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var shellWindow = GetShellWindow();

        // The callback returns false to stop enumeration once every display is covered, which
        // saves scanning the remaining windows.
        EnumWindows((hwnd, _) =>
        {
            // the shell window must never count as coverage
            if (hwnd == shellWindow) return true;
            if (!IsWindowVisible(hwnd) || IsIconic(hwnd)) return true;

            // must carry a title: filters untitled util windows, IME and
            // overlay surfaces, which can present near-full-screen
            // cloaked rects and falsely read as coverage
            if (GetWindowTextLength(hwnd) == 0) return true;

            // the desktop layer (Progman/WorkerW) — never user content
            if (IsShellClass(hwnd)) return true;

            // transparent overlays are not coverage
            if (IsClickThrough(hwnd)) return true;

            // UWP apps are DWM-cloaked — not user-visible, not coverage
            if (DwmGetWindowAttribute(hwnd, DWMWA_CLOAKED, out var cloaked, 4) == 0 && cloaked != 0)
                return true;

            if (!GetWindowRect(hwnd, out var rect))
                return true;

            foreach (var display in displays)
            {
                var b = display.Bounds;
                // This is a 2px tolerance on each edge. For display bounds (0,0,1920,1080), a
                // window at (-8,-8,1928,1088) or (2,2,1918,1078) counts as covering, and one at
                // (3,0,1920,1080) does not.
                if (rect.Left <= b.Left + 2 && rect.Top <= b.Top + 2 &&
                    rect.Right >= b.Right - 2 && rect.Bottom >= b.Bottom - 2)
                {
                    // TryAdd keeps the first window found, so a later window never overwrites the
                    // label.
                    covered.TryAdd(display.DeviceId, "window");
                }
            }

            // When every display is covered early, the next step may return before querying quns.
            return covered.Count < displays.Count;
        }, nint.Zero);

        // additive fullscreen-app belt-and-suspenders. runs when geometry found no coverage
        // (some D3D full-screen titles don't present a rect ⊇ screen), OR always when the opt-in
        // diag log is on (it needs the quns value + foreground class even on a geometry hit).
        bool geometryMissed = covered.Count < displays.Count;
        // Geometry covered everything and diagnostics are off, so the shell query and the
        // foreground lookup are skipped.
        if (!geometryMissed && !diag) return covered;

        // A non-zero HRESULT is stored as -1, which Format shows as "?".
        quns = SHQueryUserNotificationState(out var qs) == 0 ? qs : -1;

        var fg = GetForegroundWindow();
        // 0 / shell = desktop owns the foreground (still on the wallpaper) → never count
        var fgShell = fg == nint.Zero || fg == shellWindow || IsShellClass(fg);
        // The process check only runs for a non-shell foreground window, because fgShell already
        // rules out counting.
        var fgOwn = !fgShell && IsOwnProcess(fg);    // one of our own windows

        if (diag)
            foregroundClass = fgShell ? "shell" : ClassNameOf(fg);

        // Only displays that geometry left uncovered can gain a "fullscreen" entry, because TryAdd
        // never replaces a "window" entry. If GetWindowRect on the foreground window fails, the
        // display stays uncovered.
        if (geometryMissed && quns is QUNS_BUSY or QUNS_RUNNING_D3D_FULL_SCREEN or QUNS_PRESENTATION_MODE
            && !fgShell && !fgOwn && GetWindowRect(fg, out var fullRect))
        {
            foreach (var display in displays)
            {
                var b = display.Bounds;
                // This uses the same 2px containment test as the geometry pass, applied to the
                // foreground window's rect.
                if (fullRect.Left <= b.Left + 2 && fullRect.Top <= b.Top + 2 &&
                    fullRect.Right >= b.Right - 2 && fullRect.Bottom >= b.Bottom - 2)
                {
                    covered.TryAdd(display.DeviceId, "fullscreen");
                }
            }
        }

        return covered;
    }
}
