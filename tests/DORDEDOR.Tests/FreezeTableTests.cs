/*
 * Tests the freeze bookkeeping for displays: which device entries to release, when an incoming
 * freeze source replaces an existing one, which freezes are saved across restarts, and whether
 * unfreezing resumes playback. The table maps device ids to FreezeRecord values,
 * FreezeReleaseRules reads it, and FreezeStatePersistence turns the saved id set to and from JSON.
 */
using DORDEDOR.Engine;

namespace DORDEDOR.Tests;

public class FreezeTableTests
{
    /// <summary>
    /// Only the source varies between records; the other fields are fixed.
    /// </summary>
    private static FreezeRecord Rec(FreezeSource s) => new(s, "still.png", "loop", 0);

    private static readonly Dictionary<string, FreezeRecord> Table = new()
    {
        ["\\\\.\\DISPLAY1#a"] = Rec(FreezeSource.Manual),
        // A cloned monitor shares the device name but has its own id.
        ["\\\\.\\DISPLAY1#b"] = Rec(FreezeSource.Battery),
        ["\\\\.\\DISPLAY2"] = Rec(FreezeSource.Measurement),
    };

    /// <summary>
    /// A null source releases every entry, and naming a source releases only the entries it froze.
    /// The result is sorted before comparing, so the test does not depend on its order.
    /// </summary>
    [Theory]
    [InlineData(null, "\\\\.\\DISPLAY1#a,\\\\.\\DISPLAY1#b,\\\\.\\DISPLAY2")]
    [InlineData(FreezeSource.Battery, "\\\\.\\DISPLAY1#b")]
    public void Release_takes_every_source_or_only_the_one_named(FreezeSource? only, string expected)
        => Assert.Equal(expected.Split(','), FreezeReleaseRules.DevicesToRelease(Table, only).Order());

    /// <summary>
    /// Promotion happens only to a higher rank, Manual over Battery over Measurement, and an equal
    /// source does not promote.
    /// </summary>
    [Theory]
    [InlineData(FreezeSource.Battery, FreezeSource.Manual, true)]
    [InlineData(FreezeSource.Manual, FreezeSource.Battery, false)]
    [InlineData(FreezeSource.Manual, FreezeSource.Manual, false)]
    [InlineData(FreezeSource.Measurement, FreezeSource.Battery, true)]
    public void Manual_outranks_battery_which_outranks_measurement(FreezeSource existing, FreezeSource incoming, bool promotes)
        => Assert.Equal(promotes, FreezeReleaseRules.ShouldPromote(Rec(existing), incoming));

    [Fact]
    public void Only_manual_freezes_survive_a_restart()
    {
        // Only the Manual entry DISPLAY1#a is saved; the clone DISPLAY1#b, frozen by Battery, is
        // dropped.
        var json = FreezeStatePersistence.ToJson(FreezeReleaseRules.ManualDeviceIds(Table));

        Assert.Equal(new[] { "\\\\.\\DISPLAY1#a" }, FreezeStatePersistence.FromJson(json));
    }

    [Fact]
    public void Saved_set_is_sorted_deduplicated_and_keeps_the_original_ids()
    {
        // DISPLAY1 and display1 differ only in case and keep just DISPLAY1, and ordinal sorting
        // puts the capitals before b.
        var json = FreezeStatePersistence.ToJson(new[] { "b", "DISPLAY1", "display1", "A" });
        Assert.Equal("[\"A\",\"DISPLAY1\",\"b\"]", json);

        var loaded = FreezeStatePersistence.FromJson(json);
        // The loaded set matches ids ignoring case, so display1 is found although only DISPLAY1
        // was saved.
        Assert.Contains("display1", loaded);
        Assert.Equal(new[] { "A", "DISPLAY1", "b" }, loaded.Order(StringComparer.Ordinal));
    }

    /// <summary>
    /// A null input, a JSON null and text that is not JSON all give an empty set rather than an
    /// exception.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("null")]
    [InlineData("not json")]
    public void Missing_or_wrong_format_saved_set_means_nothing_frozen(string? json)
        => Assert.Empty(FreezeStatePersistence.FromJson(json));

    /// <summary>
    /// Any one hold, here occlusion, keeps playback paused after unfreezing.
    /// </summary>
    [Theory]
    [InlineData(false, false, false, true)]
    [InlineData(true, false, false, false)]
    public void Unfreeze_resumes_only_without_any_hold(bool occlusion, bool systemPause, bool userPause, bool resumes)
        => Assert.Equal(resumes, FreezeResumeRules.ShouldResumeOnUnfreeze(occlusion, systemPause, userPause));
}
