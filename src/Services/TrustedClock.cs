namespace DORDEDOR.Services;

/// <summary>
/// A clock that a wall clock set back cannot rewind: an anchor (<see cref="Wall"/> seconds at
/// <see cref="Uptime"/> seconds since boot) that counts forward with the uptime. Both in whole
/// seconds. The default value (0, 0) has no anchor and reads as the wall clock.
/// </summary>
public readonly record struct TrustedClock(long Wall, long Uptime)
{
    /// <summary>
    /// The trusted time for the given wall clock and uptime, never earlier than <see cref="Wall"/>.
    /// Within the anchor's boot it is the anchor plus the uptime since, or the wall when that is
    /// later; after a reboot (uptime below the anchor's) the elapsed span is unknown, so only the
    /// wall can move it forward.
    /// </summary>
    public long Now(long wall, long uptime) => uptime >= Uptime
        ? Math.Max(Wall + (uptime - Uptime), wall)
        : Math.Max(Wall, wall);

    /// <summary>The clock re-anchored at the given reading, keeping everything it has reached.</summary>
    public TrustedClock Advance(long wall, long uptime) => new(Now(wall, uptime), uptime);

    /// <summary>A clock anchored at a time the server signed.</summary>
    public static TrustedClock FromServer(long serverTime, long uptime) => new(serverTime, uptime);
}
