/*
 * Splits the target device ids into windows to keep, close and create by comparing each device's
 * current window with the requested loop or file.
 */
using System.Runtime.CompilerServices;

namespace DORDEDOR.Engine;

public sealed record ReconcilePlan(
    IReadOnlyList<string> Reuse,
    IReadOnlyList<string> Teardown,
    IReadOnlyList<string> Spawn);

public static class DisplayReconciler
{
    /// Match = the existing window already shows exactly what this layout would show there.
    public static ReconcilePlan Reconcile(
        IReadOnlyDictionary<string, WindowState> current,
        IReadOnlyList<string> targetDeviceIds,
        string? targetLoopId,
        string? targetFilePath)
    {
        var isCatalog = !string.IsNullOrEmpty(targetLoopId);
        // A non-empty loop id selects loop matching; otherwise a window matches only if it has no
        // loop id and the same file path.
        bool Matches(WindowState w) => isCatalog
            ? w.LoopId == targetLoopId
            : string.IsNullOrEmpty(w.LoopId) && w.FilePath == targetFilePath;

        var reuse = new List<string>();
        var spawn = new List<string>();
        foreach (var id in targetDeviceIds)
        {
            if (current.TryGetValue(id, out var w) && Matches(w)) reuse.Add(id);
            else spawn.Add(id);
        }

        var reused = new HashSet<string>(reuse);
        var teardown = new List<string>();
        // A mismatched window for a target id is torn down and also respawned.
        foreach (var id in current.Keys)
            if (!reused.Contains(id)) teardown.Add(id);

        return new ReconcilePlan(reuse, teardown, spawn);
    }
}
