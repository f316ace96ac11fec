/*
 * Shows a live preview of a wallpaper loop with a colour look applied, using two borderless
 * topmost windows laid over a card. One is an opaque picture window whose WinForms panel mpv
 * renders into; the other is a transparent chrome window owned by it. Open positions the windows
 * and PrepareSourceAsync downloads and decrypts the source. Apply then either launches mpv (which
 * first shows the windows) or updates a running gpu-next mpv over a named pipe. The `_open` flag
 * and the `_session` counter let late async work throw away its result, and Close stops mpv,
 * deletes temporary files and hides both windows.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using WinFormsControl = System.Windows.Forms.Control;
using WinFormsDockStyle = System.Windows.Forms.DockStyle;
using WinFormsHost = System.Windows.Forms.Integration.WindowsFormsHost;
using WinFormsPanel = System.Windows.Forms.Panel;
using Timer = System.Windows.Threading.DispatcherTimer;
using DORDEDOR.Cache;
using DORDEDOR.Engine;
using DORDEDOR.Media;
using DORDEDOR.Models;
using DORDEDOR.Utilities;

namespace DORDEDOR.Views;

public sealed class DockAdjustFrame
{
    public const string DecryptFailedMessage =
        "Couldn't open this live wallpaper. Try downloading it again.";

    /// <summary>
    /// Index of the extended window style for Get/SetWindowLong, and the flags that keep a window
    /// from taking activation and out of the Alt+Tab list.
    /// </summary>
    private const int GWL_EXSTYLE = -20;
    private const int WS_EX_NOACTIVATE = 0x08000000;
    private const int WS_EX_TOOLWINDOW = 0x00000080;

    /// <summary>
    /// The window-long pair is used only by MakePassive; the region pair clips the picture window
    /// to rounded corners in ApplyCornerRegion.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

    [DllImport("user32.dll")]
    private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

    [DllImport("user32.dll")]
    private static extern int SetWindowRgn(IntPtr hWnd, IntPtr hRgn, bool bRedraw);

    [DllImport("gdi32.dll")]
    private static extern IntPtr CreateRoundRectRgn(int left, int top, int right, int bottom, int ellipseWidth, int ellipseHeight);

    private readonly Window _owner;
    private readonly DockPreviewChrome _chrome = new();
    private readonly Window _picture;
    private readonly Window _chromeHost;
    /// <summary>
    /// Created lazily by EnsurePanel and reused across launches; its native handle is what mpv
    /// receives as `--wid`.
    /// </summary>
    private WinFormsPanel? _panel;
    private Process? _mpv;
    /// <summary>
    /// Path of the decrypted file mpv plays; null until PrepareSourceAsync succeeds and again after
    /// Close, and Apply does nothing while it is null.
    /// </summary>
    private string? _plaintextSource;
    /// <summary>
    /// Cube file currently handed to mpv, or null when grading is off; StopMpv or a live swap
    /// deletes it.
    /// </summary>
    private string? _lutPath;
    private bool _open;
    /// <summary>
    /// Pipe name of the current mpv process; while null, SendMpv silently drops commands.
    /// </summary>
    private string? _pipeName;
    // NamedPipeClientStream is not safe to use concurrently from multiple tasks; mpv
    // IPC writes and their backoff sleeps must not race each other.
    private Task _ipcQueue = Task.CompletedTask;
    /// <summary>
    /// Guards only the read-and-replace of `_ipcQueue`, not the queued work itself.
    /// </summary>
    private readonly object _ipcGate = new();

    // True once gpu-next has exited within its first two seconds; every later
    // launch uses gpu + hwdec=no.
    private bool _legacyPipeline;
    // Bumped on Open and Close so an in-flight PrepareSourceAsync that finishes after
    // the window has gone can recognise its own result.
    private int _session;

    public DockAdjustFrame(Window owner)
    {
        _owner = owner;
        // Kept opaque because it hosts the WinForms panel mpv draws into; the see-through controls
        // live in the separate chrome window.
        _picture = new Window
        {
            Title = "DORDEDOR Adjust",
            WindowStyle = WindowStyle.None,
            AllowsTransparency = false,
            Background = Brushes.Black,
            ShowActivated = false,
            ShowInTaskbar = false,
            ResizeMode = ResizeMode.NoResize,
            Topmost = true,
            WindowStartupLocation = WindowStartupLocation.Manual
        };
        _chromeHost = new Window
        {
            Title = "DORDEDOR Adjust Chrome",
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = Brushes.Transparent,
            ShowActivated = false,
            ShowInTaskbar = false,
            ResizeMode = ResizeMode.NoResize,
            Topmost = true,
            WindowStartupLocation = WindowStartupLocation.Manual,
            Content = _chrome
        };
        // SourceInitialized is the first point the HWND exists, so the extended styles are set
        // before either window is first shown.
        _picture.SourceInitialized += (_, _) => MakePassive(_picture);
        _chromeHost.SourceInitialized += (_, _) => MakePassive(_chromeHost);
        _chrome.CloseRequested += () => CloseRequested?.Invoke();
    }

    // The owner gets one event whenever the chrome asks the window to go.
    public event Action? CloseRequested;
    public bool IsOpen => _open;

    /// Positions both windows over the card. The mpv pipeline is launched separately
    /// once the decrypted source exists.
    public void Open(Loop loop, Rect cardScreenRect)
    {
        _open = true;
        // Any PrepareSourceAsync started before this call compares its captured value with the new
        // one and discards its file.
        _session++;
        _chrome.Bind(loop, null, is30Fps: false);
        Place(cardScreenRect);
        // Before the first show there is no HWND, so this is a no-op until ShowWindows applies the
        // region again.
        ApplyCornerRegion();
    }

    private void ShowWindows()
    {
        if (!_picture.IsVisible)
        {
            // Ownership keeps the picture above the owner and the chrome above the picture, so the
            // controls stay over the video.
            _picture.Owner = _owner;
            _picture.Show();
        }
        if (!_chromeHost.IsVisible)
        {
            _chromeHost.Owner = _picture;
            _chromeHost.Show();
        }
        ApplyCornerRegion();
    }

    public void Place(Rect cardScreenRect)
    {
        // Both windows get the identical rectangle, in WPF units, so the chrome overlays the video
        // exactly.
        foreach (var window in new[] { _picture, _chromeHost })
        {
            window.Left = cardScreenRect.Left;
            window.Top = cardScreenRect.Top;
            window.Width = cardScreenRect.Width;
            window.Height = cardScreenRect.Height;
        }
        ApplyCornerRegion();
    }

    /// Downloads (at the largest display's resolution) and decrypts the wallpaper's
    /// own file. Never launches mpv. Returns null when the source is ready or was
    /// discarded, otherwise a message for the user.
    public async Task<string?> PrepareSourceAsync(Loop loop)
    {
        // Captured before any await so the check after decryption can tell whether this call still
        // belongs to the open session.
        var session = _session;
        if (!CacheManager.Shared.IsCachedAtDisplayResolution(loop.Id))
        {
            try
            {
                // The variant is picked from the tallest display's pixel height.
                var variant = loop.VariantForLargestDisplay(DisplayInfo.MaxPixelHeight());
                await CacheManager.Shared.DownloadAsync(
                    loop.Id, loop.Name, loop.Version,
                    loop.DownloadSourceUrl, variant);
            }
            catch (Exception download)
            {
                StartupDiagnostics.Trace(
                    $"[adjust] download failed for {loop.Id}: {download.GetType().Name}: {download.Message}");
                return CacheManager.DescribeDownloadError(download);
            }
        }

        string plaintext;
        try
        {
            plaintext = await CacheManager.Shared.DecryptForPlaybackAsync(loop.Id);
        }
        catch (Exception decrypt)
        {
            StartupDiagnostics.Trace(
                $"[adjust] decrypt failed for {loop.Id}: {decrypt.GetType().Name}: {decrypt.Message}");
            return DecryptFailedMessage;
        }

        // Example: Open makes the session 3 and the fetch starts; Close sets `_open` false, or
        // Close then Open makes it 4, and either way the decrypted file is deleted and null is
        // returned.
        if (!_open || session != _session)
        {
            // The adjust window closed while the file was fetched; never strand plaintext.
            CacheManager.Shared.CleanupDecryptedFile(plaintext);
            StartupDiagnostics.Trace(
                $"[adjust] source for {loop.Id} arrived after its session ended (open={_open}); discarded");
            return null;
        }

        _plaintextSource = plaintext;
        return null;
    }

    /// Applies a look/strength/speed to the live preview. Colour-free edits (original
    /// at full strength) retire the cube and leave grading off; everything else bakes
    /// a fresh cube that replaces any previous one. A running gpu-next mpv is updated
    /// in place over its IPC pipe (cube swap is `set_property lut`); otherwise mpv is
    /// relaunched.
    public void Apply(string lookId, double strength, double speed)
    {
        // Nothing can play until PrepareSourceAsync has stored a source.
        if (!_open || _plaintextSource == null) return;

        var needsGrading = !LookEngine.IsColourFree(lookId, strength);
        var alive = _mpv is { HasExited: false };

        // The live path needs a running process and a pipe; the legacy pipeline bakes its LUT into
        // a `--vf` filter fixed at launch, so it always relaunches.
        if (alive && _pipeName != null)
        {
            if (_legacyPipeline)
                Launch(lookId, strength, speed, needsGrading);
            else
                ApplyLive(lookId, strength, speed, needsGrading);
            return;
        }

        Launch(lookId, strength, speed, needsGrading);
    }

    private void ApplyLive(string lookId, double strength, double speed, bool graded)
    {
        // Remembered so the previous cube is deleted only after mpv has been sent the new one.
        var oldLut = _lutPath;

        if (graded)
        {
            var cube = BakeCube(lookId, strength);
            // This early return also skips the speed update below for this call.
            if (cube == null) return; // bake failed: keep the old cube and grading
            _lutPath = cube;
            SendMpv(new object[] { "set_property", "lut", cube });
        }
        else
        {
            _lutPath = null;
            // An empty path turns mpv's LUT off.
            SendMpv(new object[] { "set_property", "lut", "" });
        }

        SendMpv(new object[] { "set_property", "speed", speed });

        // Queued behind the set_property writes, so the old file is not removed before mpv has
        // been pointed elsewhere.
        if (oldLut != null && oldLut != _lutPath)
        {
            var stale = oldLut;
            QueueIpc(() => TryDelete(stale));
        }
        StartupDiagnostics.Trace(
            $"[adjust] live update lut={graded} look={lookId} strength={strength:0.##} speed={speed:0.##}");
    }

    private void Launch(string lookId, double strength, double speed, bool graded)
    {
        // Kills any previous process, deletes its cube and clears the pipe name before a new one
        // is chosen.
        StopMpv();
        var mpv = DORDEDOR.Engine.WallpaperWindow.ResolveVerifiedMpv();
        // Without a verified mpv the windows stay hidden and nothing plays.
        if (mpv == null) return;

        ShowWindows();
        var panel = EnsurePanel();
        // A fresh 32-hex-digit name per launch keeps a new process from colliding with an old
        // one's pipe.
        _pipeName = $"dordedor_adjust_{Guid.NewGuid():N}";

        // The invariant culture keeps the decimal point a dot, so 1.25 becomes `--speed=1.25`
        // under any locale.
        var args = new List<string>
        {
            $"\"{_plaintextSource}\"", $"--wid={panel.Handle.ToInt64()}",
            $"--input-ipc-server=\\\\.\\pipe\\{_pipeName}",
            "--no-osc", "--no-osd-bar", "--no-border", "--loop-file=inf",
            "--audio=no", "--keep-open=yes", "--cursor-autohide=no",
            "--no-input-default-bindings", "--no-config", "--panscan=1.0", "--cache=no",
            "--stop-screensaver=no",
            "--speed=" + speed.ToString("0.###", CultureInfo.InvariantCulture)
        };

        if (_legacyPipeline)
        {
            // Software decoding on the plain gpu output, with the LUT applied as an ffmpeg filter
            // after scaling.
            args.Add("--vo=gpu"); args.Add("--hwdec=no");
            if (graded)
            {
                var cube = BakeCube(lookId, strength);
                if (cube != null)
                {
                    _lutPath = cube;
                    var escaped = LookRenderer.EscapeFilterPath(cube);
                    // Example: at 150% DPI the width is round(880 × 1.5) = 1320; at a scale of
                    // 0.25 it would be 220 and is raised to 320. The height of -2 keeps the aspect
                    // ratio with an even value.
                    var previewWidth = Math.Max(320, (int)Math.Round(880 * DpiScale()));
                    args.Add($"\"--vf=lavfi=[scale={previewWidth}:-2,lut3d=file={escaped}:interp=tetrahedral]\"");
                }
            }
        }
        else
        {
            // On gpu-next the LUT is an option that ApplyLive can later swap with set_property.
            args.Add("--vo=gpu-next"); args.Add("--hwdec=auto");
            if (graded)
            {
                var cube = BakeCube(lookId, strength);
                // If baking fails, mpv still launches, just ungraded.
                if (cube != null) { _lutPath = cube; args.Add($"\"--lut={cube}\""); }
            }
        }

        try
        {
            // Arguments are joined with spaces, which is why the paths and the filter chain are
            // wrapped in quotes above.
            _mpv = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = mpv,
                    Arguments = string.Join(" ", args),
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                }
            };
            _mpv.Start();
            StartupDiagnostics.Trace(
                $"[adjust] mpv started pid={_mpv.Id} pipeline={(_legacyPipeline ? "legacy" : "gpu-next")} " +
                $"lut={graded} look={lookId} strength={strength:0.##}");
            // Only gpu-next is watched; the legacy pipeline has nothing to fall back to.
            if (!_legacyPipeline) WatchForEarlyExit(_mpv, lookId, strength, speed);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("[DockAdjustFrame] mpv failed to start: " + ex.Message);
            // An unstarted process can't answer HasExited, so none is kept and the next Apply relaunches.
            _mpv?.Dispose();
            _mpv = null;
        }
    }

    /// A gpu-next process that has already exited two seconds after launch switches
    /// the session to the legacy pipeline and is relaunched with it.
    private async void WatchForEarlyExit(Process process, string lookId, double strength, double speed)
    {
        try
        {
            await Task.Delay(2000);
            // Stops if the window closed, another launch replaced this process, or it is still
            // running.
            if (!_open || !ReferenceEquals(_mpv, process) || !process.HasExited) return;
            // Nothing shown here clears this flag, so later launches from this instance stay on
            // the legacy pipeline.
            _legacyPipeline = true;
            StartupDiagnostics.Trace(
                $"[adjust] gpu-next exited early (code {process.ExitCode}); using the legacy pipeline for this session");
            // Grading is recomputed from the look and strength because the original launch's flag
            // is not passed in.
            Launch(lookId, strength, speed, !LookEngine.IsColourFree(lookId, strength));
        }
        catch { /* the watchdog never disturbs a working session */ }
    }

    private static string? BakeCube(string lookId, double strength)
    {
        try
        {
            // Each bake gets a unique temp name, so a swap never overwrites a file mpv may still
            // be reading.
            var path = Path.Combine(Path.GetTempPath(), $"dordedor-adjust-{Guid.NewGuid():N}.cube");
            File.WriteAllText(path, LookEngine.ToCubeFile(Look.Resolve(lookId), strength, size: LookEngine.CubeSize));
            return path;
        }
        catch (Exception ex)
        { Console.Error.WriteLine("[DockAdjustFrame] LUT failed: " + ex.Message); return null; }
    }

    private void SendMpv(params object[] command)
    {
        // Snapshotted so a queued write targets the pipe that existed when the command was issued.
        var pipe = _pipeName;
        if (pipe == null) return;
        QueueIpc(() =>
        {
            // A failed write is retried once after a short pause.
            for (var attempt = 0; attempt < 2; attempt++)
            {
                try
                {
                    // Each command opens its own connection and writes one newline-terminated JSON
                    // line, such as `{"command":["set_property","speed",1.25]}`.
                    using var stream = new NamedPipeClientStream(".", pipe, PipeDirection.InOut);
                    // A timeout throws and is retried once, so one command can hold the queue for
                    // roughly 2.5 seconds.
                    stream.Connect(1000);
                    var json = JsonSerializer.Serialize(new { command });
                    var bytes = Encoding.UTF8.GetBytes(json + "\n");
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Flush();
                    break;
                }
                catch
                {
                    if (attempt == 0) System.Threading.Thread.Sleep(500);
                }
            }
        });
    }

    private void QueueIpc(Action work)
    {
        // ContinueWith runs each action on the thread pool after the previous one, even if it
        // threw, so writes and sleeps never overlap.
        lock (_ipcGate)
            _ipcQueue = _ipcQueue.ContinueWith(_ => work(), TaskScheduler.Default);
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); } catch { }
    }

    private double DpiScale()
    {
        var source = PresentationSource.FromVisual(_picture);
        if (source?.CompositionTarget == null) return 1;
        // The device scale factor, such as 1.5 at 150%; it falls back to 1 before the window has a
        // presentation source.
        return source.CompositionTarget.TransformToDevice.M11;
    }

    public void Close()
    {
        // Repeated calls are harmless once the frame is closed.
        if (!_open) return;
        _open = false;
        // mpv is stopped first because it holds the decrypted file open.
        StopMpv();
        if (_plaintextSource != null)
        {
            CacheManager.Shared.CleanupDecryptedFile(_plaintextSource);
            _plaintextSource = null;
        }
        _chromeHost.Hide();
        _picture.Hide();
    }

    /// <summary>
    /// Closed WPF windows cannot be shown again, so the frame must not be reopened after this.
    /// </summary>
    public void Dispose()
    {
        Close();
        _chromeHost.Close();
        _picture.Close();
    }

    private WinFormsPanel EnsurePanel()
    {
        if (_panel != null) return _panel;
        _panel = new WinFormsPanel
        {
            Dock = WinFormsDockStyle.Fill,
            BackColor = System.Drawing.Color.Black
        };
        _picture.Content = new WinFormsHost { Child = _panel };
        // Reading Handle forces the native window to be created now, so Launch can pass it to mpv
        // immediately.
        _ = _panel.Handle;
        return _panel;
    }

    private void StopMpv()
    {
        try
        {
            // Only a still-running process is killed; an exited one is just disposed below.
            if (_mpv is { HasExited: false })
            {
                _mpv.Kill(entireProcessTree: true);
                // Kill is asynchronous: the file handle stays open until mpv is
                // actually gone, and _lutPath is deleted right after this.
                if (!_mpv.WaitForExit(1500))
                    StartupDiagnostics.Trace("[adjust] previous mpv did not exit within 1.5s");
            }
        }
        catch { }
        _mpv?.Dispose();
        _mpv = null;
        // Clearing the pipe name makes any later SendMpv a no-op until the next launch.
        _pipeName = null;
        if (_lutPath == null) return;
        try { File.Delete(_lutPath); } catch { }
        _lutPath = null;
    }

    private void ApplyCornerRegion()
    {
        var hwnd = new WindowInteropHelper(_picture).Handle;
        // Skipped until the window has an HWND and has been laid out.
        if (hwnd == IntPtr.Zero || _picture.ActualWidth <= 0) return;
        var scale = PresentationSource.FromVisual(_picture)?.CompositionTarget is { } source
            ? source.TransformToDevice.M11 : 1.0;
        // Example: a 400×225 window at 1.25 scale gives a 500×281 region (281.25 rounds down) with
        // a 45-pixel corner radius; the +1 extends the region over the last row and column.
        var width = (int)Math.Round(_picture.Width * scale);
        var height = (int)Math.Round(_picture.Height * scale);
        var radius = (int)Math.Round(36 * scale);
        var region = CreateRoundRectRgn(0, 0, width + 1, height + 1, radius, radius);
        // The window owns the region after this call, so it is not deleted here.
        SetWindowRgn(hwnd, region, true);
    }

    private static void MakePassive(Window window)
    {
        var hwnd = new WindowInteropHelper(window).Handle;
        var style = GetWindowLong(hwnd, GWL_EXSTYLE);
        // ORs the new flags in so the existing extended styles are kept.
        SetWindowLong(hwnd, GWL_EXSTYLE, style | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW);
    }
}
