using System.Runtime.InteropServices;
using System.Windows.Media;
using System.Windows.Threading;

namespace DORDEDOR.Utilities;

/// <summary>
/// Pauses a background MediaPlayer after this session has been idle for a while,
/// resuming the moment input returns.
///
/// Threads: reads idle time and pauses/plays on the UI thread (the MediaPlayer's
/// owner thread) — nothing crosses threads.
/// </summary>
public sealed class PreviewIdlePause : IDisposable
{
    /// <summary>How long the session must be idle before the player is paused.</summary>
    public static readonly TimeSpan IdleAfter = TimeSpan.FromSeconds(30);

    private static readonly TimeSpan PollEvery = TimeSpan.FromSeconds(2);

    private readonly MediaPlayer _player;
    private readonly DispatcherTimer _timer;
    private bool _paused;

    private PreviewIdlePause(MediaPlayer player)
    {
        _player = player;
        // A DispatcherTimer ticks on the thread that created it, so build this on the player's UI
        // thread.
        _timer = new DispatcherTimer { Interval = PollEvery };
        _timer.Tick += (_, _) => Poll();
        _timer.Start();
    }

    /// <summary>Attach to a preview player. Dispose it when the player is disposed.</summary>
    public static PreviewIdlePause Attach(MediaPlayer player) => new(player);

    /// <summary>Pure decision: pause at or past the idle threshold.</summary>
    public static bool ShouldPause(TimeSpan idle) => idle >= IdleAfter;

    /// <summary>Elapsed ms between two <see cref="Environment.TickCount"/> readings,
    /// wrap-safe: TickCount wraps every ~24.9 days and the subtraction recovers the
    /// true delta across the wrap (unsigned modular arithmetic).</summary>
    public static uint IdleMilliseconds(uint nowTicks, uint lastInputTicks) =>
        nowTicks - lastInputTicks;

    private void Poll()
    {
        bool shouldPause = ShouldPause(TimeSpan.FromMilliseconds(CurrentIdleMilliseconds()));
        // The _paused latch means Pause and Play run only on a state change, not on every tick.
        if (shouldPause && !_paused)
        {
            _player.Pause();
            _paused = true;
        }
        else if (!shouldPause && _paused)
        {
            _player.Play();
            _paused = false;
        }
    }

    private static uint CurrentIdleMilliseconds()
    {
        var info = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf<LASTINPUTINFO>() };
        if (!GetLastInputInfo(ref info)) return 0; // deliberate: uncertain reads as "active"
        // The int TickCount is cast to uint so it matches dwTime's unsigned counter.
        return IdleMilliseconds((uint)Environment.TickCount, info.dwTime);
    }

    /// <summary>
    /// Only stops polling. A player paused at that moment stays paused.
    /// </summary>
    public void Dispose() => _timer.Stop();

    [DllImport("user32.dll")] private static extern bool GetLastInputInfo(ref LASTINPUTINFO plii);

    [StructLayout(LayoutKind.Sequential)]
    private struct LASTINPUTINFO { public uint cbSize; public uint dwTime; }
}
