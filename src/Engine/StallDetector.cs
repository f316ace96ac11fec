using System;
using System.Collections.Generic;

namespace DORDEDOR.Engine;

/// <summary>
/// How the engine's stall watchdog tick should react for one display's sample pair.
/// Pure (no Win32 / mpv / WPF) so the verdict logic is unit-testable in isolation.
/// </summary>
/// <param name="IsStall">true = the player stands still; false = it moved, or a sample is missing.</param>
/// <param name="AllowRestart">Only meaningful when IsStall = true. true = restart the player (and bump the
/// hourly budget); false = budget exhausted, report the stall only — no restart.</param>
public readonly record struct StallVerdict(bool IsStall, bool AllowRestart);

/// <summary>
/// Pure stall-detection state machine owning the engine's stall watchdog's only stateful
/// concern: the per-device hourly budget. The time-pos samples the watchdog keeps stay
/// in the engine (they're driven by async I/O we don't want to inject into a pure class).
///
/// Lifted out so the 3-in-an-hour rolling-window math is testable without the mpv pipe
/// + player-process side effects the watchdog otherwise drags in.
/// </summary>
/// <remarks>
/// Heuristic: two identical time-pos samples ~5s apart on a player that is not held paused are
/// durable enough to indicate a stall (a playing loop would move between samples long before).
/// </remarks>
public sealed class StallDetector
{
    /// <summary>
    /// Window age is measured against the caller's nowMs, so stamps and nowMs must come from the
    /// same clock. A recovery exactly 3600000 ms old still counts, because only strictly older ones
    /// are dropped.
    /// </summary>
    private const long RecoveryWindowMs = 3600000L;
    /// <summary>
    /// At most three restarts are granted in any rolling hour; a fourth stall inside that hour gets
    /// reported without a restart.
    /// </summary>
    private const int MaxRecoveriesPerWindow = 3;

    /// <summary>
    /// Device ids that differ only by case share one budget. Each list holds the nowMs of granted
    /// restarts only, in call order.
    /// </summary>
    private readonly Dictionary<string, List<long>> _recoveries =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Evaluate one sample-pair verdict against the per-device hourly budget. One identical pair is a
    /// stall — this class keeps no streak of identical samples.
    /// </summary>
    /// <param name="deviceId">Caller's logical device id (e.g. "MATRIX", "SECONDARY") — the budget key.</param>
    /// <param name="t1">Older sample seconds, or null when the player can't say.</param>
    /// <param name="t2">Newer sample seconds, or null when the player can't say.</param>
    /// <param name="nowMs">Caller's monotonic ms-since-launch clock — drives the rolling 1h window.</param>
    /// <returns>Verdict; AllowRestart=true records a recovery against the device's budget.</returns>
    public StallVerdict Evaluate(string deviceId, double? t1, double? t2, long nowMs)
    {
        // A missing sample on either side is never a stall, so an unavailable sample can't spend
        // budget. Unequal values mean the player moved.
        if (t1 == null || t2 == null || t1.Value != t2.Value)
            return new StallVerdict { IsStall = false, AllowRestart = false };

        // The first stall for a device creates its history list, so ids never seen before start
        // with a full budget.
        if (!_recoveries.TryGetValue(deviceId, out var hist))
            _recoveries[deviceId] = hist = new List<long>();

        // Drop recoveries older than the 1h window before counting against the cap.
        hist.RemoveAll(t => nowMs - t > RecoveryWindowMs);

        // With stamps at 0, 1000 and 2000 ms, a stall at 3000 ms is refused; at 3602000 ms the
        // first stamp has aged out and a restart is allowed again.
        if (hist.Count >= MaxRecoveriesPerWindow)
            return new StallVerdict { IsStall = true, AllowRestart = false };

        // Only granted restarts are recorded; refused stalls don't extend the window.
        hist.Add(nowMs);
        return new StallVerdict { IsStall = true, AllowRestart = true };
    }
}
