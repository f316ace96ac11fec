using DORDEDOR.Engine;

namespace DORDEDOR.Tests;

public class DisplayReconcilerTests
{
    [Fact]
    public void Catalog_loop_reuses_matching_windows_and_replaces_the_rest()
    {
        var current = new Dictionary<string, WindowState>
        {
            ["D1"] = new("neon", "C:/a.mp4"),
            ["D2"] = new("rain", "C:/b.mp4"),
            ["GONE"] = new("neon", "C:/a.mp4"),
        };

        // The file path is not compared for a catalog loop: a re-decrypted temp still matches.
        var plan = DisplayReconciler.Reconcile(current, new[] { "D1", "D2", "NEW" }, "neon", "C:/other.mp4");

        Assert.Equal(new[] { "D1" }, plan.Reuse);
        Assert.Equal(new[] { "D2", "NEW" }, plan.Spawn);
        Assert.Equal(new[] { "D2", "GONE" }, plan.Teardown);
    }

    [Theory]
    [InlineData("", "C:/me.mp4", true)]
    [InlineData("", "C:/other.mp4", false)]
    // A catalog loop that happens to play the same file is not the user's video.
    [InlineData("neon", "C:/me.mp4", false)]
    public void User_video_matches_on_its_file_only_when_no_loop_is_shown(string shownLoop, string shownFile, bool reused)
    {
        var current = new Dictionary<string, WindowState> { ["D1"] = new(shownLoop, shownFile) };

        var plan = DisplayReconciler.Reconcile(current, new[] { "D1" }, null, "C:/me.mp4");

        Assert.Equal(reused, plan.Reuse.Contains("D1"));
        Assert.Equal(!reused, plan.Spawn.Contains("D1") && plan.Teardown.Contains("D1"));
    }
}
