/*
 * Drives PlaytimeTracker with explicit timestamps, given as seconds after a fixed T0, so accrual
 * can be checked exactly. Freezes and global pauses stop the clock, and Tick, DisplayStopped and a
 * replacing DisplayStarted each report only seconds not reported before.
 */
using DORDEDOR.Services;

namespace DORDEDOR.Tests;

public class PlaytimeTrackerTests
{
    private static readonly DateTimeOffset T0 = new(2026, 1, 1, 12, 0, 0, TimeSpan.Zero);
    private static DateTimeOffset At(double seconds) => T0.AddSeconds(seconds);

    [Fact]
    public void A_freeze_and_a_global_pause_stop_accrual()
    {
        var tracker = new PlaytimeTracker();
        tracker.DisplayStarted("d1", "loop", "Loop", true, At(0));
        tracker.DisplayFrozenChanged("d1", true, At(10));
        tracker.DisplayFrozenChanged("d1", false, At(30));
        tracker.SetGlobalPause("recorder", true, At(40));
        tracker.SetGlobalPause("recorder", true, At(50));
        tracker.SetGlobalPause("recorder", false, At(100));
        var flush = Assert.Single(tracker.Tick(At(110)));
        // The counted spans are 0–10, 30–40 and 100–110; the repeated pause at 50 changes nothing.
        Assert.Equal(30, flush.PlaySeconds);
    }

    [Fact]
    public void Heartbeats_and_the_stop_never_count_a_second_twice()
    {
        var tracker = new PlaytimeTracker();
        tracker.DisplayStarted("d1", "loop", "Loop", false, At(0));
        tracker.DisplayStarted("d2", "loop", "Loop", false, At(0));
        var beat = Assert.Single(tracker.Tick(At(60.5)));
        // Flushes are summed per loop: two displays at 60 whole seconds each give 120.
        Assert.Equal(new PlaytimeFlush("loop", "Loop", false, 2, 120), beat);
        // The half second each display carried over from the heartbeat goes out with its close.
        Assert.Equal(30, tracker.DisplayStopped("d1", At(90)).playSeconds);
        // A new loop on d2 closes the old one's unreported seconds.
        var replaced = Assert.Single(tracker.DisplayStarted("d2", "other", "Other", true, At(90)));
        // d2 played from 60.5 to 90 and also carries its held-back half second, 30 in all, so the
        // Tick at 90 has nothing left to report.
        Assert.Equal(new PlaytimeFlush("loop", "Loop", false, 1, 30), replaced);
        Assert.Empty(tracker.Tick(At(90)));
    }
}
