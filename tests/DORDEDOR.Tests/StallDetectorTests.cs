/*
 * Checks StallDetector.Evaluate, which takes a device name, two samples and a time in
 * milliseconds. Two equal samples are a stall, and a stall may restart only while fewer than three
 * restarts for that device fall within the past hour.
 */
using DORDEDOR.Engine;

namespace DORDEDOR.Tests;

public class StallDetectorTests
{
    /// <summary>
    /// One hour in milliseconds, the unit of Evaluate's time argument.
    /// </summary>
    private const long Hour = 3_600_000;

    [Fact]
    public void Three_restarts_an_hour_then_only_the_stalled_label()
    {
        var detector = new StallDetector();
        foreach (var t in new long[] { 0, 1000, 2000 })
            Assert.Equal(new StallVerdict(true, true), detector.Evaluate("MATRIX", 4.2, 4.2, t));

        Assert.Equal(new StallVerdict(true, false), detector.Evaluate("MATRIX", 4.2, 4.2, 3000));
        // A restart exactly an hour old still counts against the budget.
        Assert.Equal(new StallVerdict(true, false), detector.Evaluate("MATRIX", 4.2, 4.2, Hour));
        // Refused stalls were not recorded, so only the first restart has aged out here.
        Assert.Equal(new StallVerdict(true, true), detector.Evaluate("MATRIX", 4.2, 4.2, Hour + 1));
        // The restarts at 1000, 2000 and Hour + 1 fill the window again.
        Assert.Equal(new StallVerdict(true, false), detector.Evaluate("MATRIX", 4.2, 4.2, Hour + 2));
    }

    [Fact]
    public void Budget_is_per_device_ignoring_case()
    {
        var detector = new StallDetector();
        detector.Evaluate("matrix", 1, 1, 0);
        detector.Evaluate("MATRIX", 1, 1, 1);
        detector.Evaluate("Matrix", 1, 1, 2);

        Assert.False(detector.Evaluate("MATRIX", 1, 1, 3).AllowRestart);
        Assert.True(detector.Evaluate("SECONDARY", 1, 1, 3).AllowRestart);
    }

    [Fact]
    public void Moving_or_missing_samples_are_no_stall_and_spend_no_budget()
    {
        var detector = new StallDetector();
        for (var i = 0; i < 5; i++)
            Assert.Equal(new StallVerdict(false, false), detector.Evaluate("MATRIX", null, 5.0, i));

        // The five non-stalls spent none of the three restarts, so two equal samples may restart
        // at once.
        Assert.True(detector.Evaluate("MATRIX", 5.0, 5.0, 10).AllowRestart);
    }
}
