/*
 * Checks WallpaperRestoreRules. Restore picks a loop for each display and ReplayId filters an
 * unfreeze choice, both through a predicate that refuses ids, here only "paid".
 */
using DORDEDOR.Engine;

namespace DORDEDOR.Tests;

public class WallpaperRestoreRulesTests
{
    private static readonly Func<string, bool> SkipPaid = id => id == "paid";

    [Fact]
    public void Restore_takes_each_displays_assignment_else_the_last_loop_and_drops_refused_ids()
    {
        var assignments = new Dictionary<string, string> { ["A"] = "own", ["C"] = "paid", ["D"] = "" };
        // B has no assignment and D has an empty one, so both fall back to the last loop. C's
        // refused paid loop drops C instead of falling back.
        var picks = WallpaperRestoreRules.Restore(new[] { "A", "B", "C", "D" }, assignments, "last", SkipPaid);
        Assert.Equal(new[] { ("A", "own"), ("B", "last"), ("D", "last") }, picks);
    }

    [Fact]
    public void Restore_without_a_last_loop_leaves_unassigned_displays_empty()
        => Assert.Empty(WallpaperRestoreRules.Restore(new[] { "A" }, new Dictionary<string, string>(), null, SkipPaid));

    [Theory]
    [InlineData(true, "paid", null)]
    [InlineData(true, "free", "free")]
    [InlineData(false, null, "")]
    public void Unfreeze_replays_nothing_the_licence_check_refuses(bool playlistActive, string? itemId, string? expected)
    {
        // The display showed an import (no id); a running playlist's item decides instead.
        var choice = UnfreezeReplayResolver.Resolve(playlistActive, itemId, null, "");
        // A refused item gives null, while no choice at all gives an empty string.
        Assert.Equal(expected, WallpaperRestoreRules.ReplayId(choice, SkipPaid));
    }
}
