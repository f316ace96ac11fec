namespace DORDEDOR.Engine;

public sealed record FreezeRecord(FreezeSource Source, string StillPath, string LoopId, long FrozenAtMs);

/// <summary>
/// Pure policy for the WallpaperEngine freeze table. Keyed by DeviceId — multiple
/// monitors can share one DeviceName (phantom mirrors / cloned monitors).
/// </summary>
public static class FreezeReleaseRules
{
    /// <summary>Devices to release. null = every freeze source (bulk Resume).</summary>
    public static IReadOnlyList<string> DevicesToRelease(
        IReadOnlyDictionary<string, FreezeRecord> frozen, FreezeSource? only)
        => frozen.Where(kv => only is not { } s || kv.Value.Source == s)
                 .Select(kv => kv.Key).ToList();

    /// <summary>Manual may claim (or keep) a display; a battery claim never displaces manual.</summary>
    public static bool ShouldPromote(FreezeRecord existing, FreezeSource incoming)
        => Rank(incoming) > Rank(existing.Source);

    /// <summary>
    /// Unknown sources rank 0, so both Manual and Battery can promote over them.
    /// </summary>
    private static int Rank(FreezeSource s) => s switch
    {
        FreezeSource.Manual => 2, FreezeSource.Battery => 1, _ => 0
    };

    /// <summary>The ids that must survive a restart (Battery claims don't).</summary>
    public static IEnumerable<string> ManualDeviceIds(IReadOnlyDictionary<string, FreezeRecord> frozen)
        => frozen.Where(kv => kv.Value.Source == FreezeSource.Manual).Select(kv => kv.Key);
}

/// <summary>Why a display is frozen.</summary>
public enum FreezeSource { Manual, Battery, Measurement }
