namespace DORDEDOR.Engine;

/// <summary>
/// What the engine may put back on a display at restore and after an unfreeze. Every id passes the
/// licence check (the engine's ShouldSkipPaidLoop) first, so a refused id is never replayed.
/// </summary>
public static class WallpaperRestoreRules
{
    /// <summary>
    /// Per display: its own assignment, else the last loop. A display whose id is missing or refused
    /// is left out; a refused assignment does not fall back to the last loop.
    /// </summary>
    public static IReadOnlyList<(string DeviceId, string LoopId)> Restore(
        IEnumerable<string> deviceIds,
        IReadOnlyDictionary<string, string> assignments,
        string? lastLoopId,
        Func<string, bool>? skipPaidLoop)
    {
        var picks = new List<(string, string)>();
        foreach (var deviceId in deviceIds)
        {
            var loopId = assignments.TryGetValue(deviceId, out var own) && !string.IsNullOrEmpty(own) ? own : lastLoopId;
            if (!string.IsNullOrEmpty(loopId) && skipPaidLoop?.Invoke(loopId) != true)
                picks.Add((deviceId, loopId));
        }
        return picks;
    }

    /// <summary>
    /// The id an unfrozen display replays: "" when the choice names none (the display's own file,
    /// such as an import), null when the licence check refuses it.
    /// </summary>
    public static string? ReplayId(ReplayChoice choice, Func<string, bool>? skipPaidLoop)
    {
        var id = choice.LoopOrItemId ?? "";
        return id.Length > 0 && skipPaidLoop?.Invoke(id) == true ? null : id;
    }
}
