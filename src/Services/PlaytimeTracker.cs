namespace DORDEDOR.Services;

/// <summary>
/// Counts loop play per display: seconds accrue while the display plays, is not frozen and no
/// global pause (recorder, quit, ...) holds. Heartbeats (<see cref="Tick"/>) and a display's stop
/// each take the seconds accrued since the last one, so no second is reported twice. Callers run
/// on the UI and timer threads, so every call holds one lock.
/// </summary>
public sealed class PlaytimeTracker
{
    private sealed class Display
    {
        public required string LoopId { get; init; }
        public required string LoopTitle { get; init; }
        public required bool IsFree { get; init; }
        public bool Frozen { get; set; }
        /// <summary>Seconds accrued and not yet reported; the fraction carries over.</summary>
        public double Pending { get; set; }
        /// <summary>The instant up to which accrual has been counted.</summary>
        public DateTimeOffset Since { get; set; }
    }

    private readonly Dictionary<string, Display> _displays = new();
    private readonly HashSet<string> _pauses = new();
    private readonly object _gate = new();

    /// <summary>A new loop on a display. A loop already there is closed first and its unreported
    /// seconds flushed, since no stop is reported for it.</summary>
    public IReadOnlyList<PlaytimeFlush> DisplayStarted(string displayId, string loopId, string loopTitle, bool isFree, DateTimeOffset now)
    {
        lock (_gate)
        {
            IReadOnlyList<PlaytimeFlush> flushes = _displays.TryGetValue(displayId, out var old) ? Flush(new[] { old }, now) : Array.Empty<PlaytimeFlush>();
            _displays[displayId] = new Display { LoopId = loopId, LoopTitle = loopTitle, IsFree = isFree, Since = now };
            return flushes;
        }
    }

    /// <summary>The display stopped: the seconds accrued since its last heartbeat. Nothing else
    /// closes, so the flushes are empty.</summary>
    public (int playSeconds, IReadOnlyList<PlaytimeFlush> flushes) DisplayStopped(string displayId, DateTimeOffset now)
    {
        lock (_gate)
        {
            if (!_displays.Remove(displayId, out var display)) return (0, Array.Empty<PlaytimeFlush>());
            Settle(display, now);
            return (Take(display), Array.Empty<PlaytimeFlush>());
        }
    }

    /// <summary>A frozen display stops accruing until it is unfrozen.</summary>
    public IReadOnlyList<PlaytimeFlush> DisplayFrozenChanged(string displayId, bool frozen, DateTimeOffset now)
    {
        lock (_gate)
        {
            if (_displays.TryGetValue(displayId, out var display))
            {
                Settle(display, now);
                display.Frozen = frozen;
            }
            return Array.Empty<PlaytimeFlush>();
        }
    }

    /// <summary>Holds or releases one global pause reason; setting it twice changes nothing.
    /// "quit" closes every display and flushes what each had accrued.</summary>
    public IReadOnlyList<PlaytimeFlush> SetGlobalPause(string reason, bool active, DateTimeOffset now)
    {
        lock (_gate)
        {
            foreach (var display in _displays.Values) Settle(display, now);
            if (active) _pauses.Add(reason);
            else _pauses.Remove(reason);
            if (!(active && reason == "quit")) return Array.Empty<PlaytimeFlush>();
            var flushes = Flush(_displays.Values, now);
            _displays.Clear();
            return flushes;
        }
    }

    /// <summary>The heartbeat: flushes the seconds every display accrued since the last one.</summary>
    public IReadOnlyList<PlaytimeFlush> Tick(DateTimeOffset now)
    {
        lock (_gate) return Flush(_displays.Values, now);
    }

    // Counts the span since the last settle only while the display accrues.
    private void Settle(Display display, DateTimeOffset now)
    {
        if (!display.Frozen && _pauses.Count == 0 && now > display.Since)
            display.Pending += (now - display.Since).TotalSeconds;
        display.Since = now;
    }

    // Whole seconds leave; the fraction stays for the next report.
    private static int Take(Display display)
    {
        var seconds = (int)display.Pending;
        display.Pending -= seconds;
        return seconds;
    }

    // One flush per loop: the displays that played it and their seconds together.
    private List<PlaytimeFlush> Flush(IEnumerable<Display> displays, DateTimeOffset now)
    {
        var flushes = new List<PlaytimeFlush>();
        foreach (var loop in displays.GroupBy(d => d.LoopId))
        {
            var taken = loop.Select(d => { Settle(d, now); return (d, seconds: Take(d)); })
                .Where(t => t.seconds > 0).ToList();
            if (taken.Count == 0) continue;
            var first = taken[0].d;
            flushes.Add(new PlaytimeFlush(first.LoopId, first.LoopTitle, first.IsFree, taken.Count, taken.Sum(t => t.seconds)));
        }
        return flushes;
    }
}
