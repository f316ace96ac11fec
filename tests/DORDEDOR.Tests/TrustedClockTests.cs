using DORDEDOR.Services;
using Grace = DORDEDOR.Services.EntitlementManager.GraceState;

namespace DORDEDOR.Tests;

public class TrustedClockTests
{
    [Theory]
    [InlineData(1000, 100, 500, 150, 1050)]  // a wall clock set back is ignored
    [InlineData(1000, 100, 900, 10, 1000)]   // after a reboot, never earlier than the anchor
    public void Now_counts_forward_from_its_anchor(long anchorWall, long anchorUptime, long wall, long uptime, long expected)
        => Assert.Equal(expected, new TrustedClock(anchorWall, anchorUptime).Now(wall, uptime));

    [Fact]
    public void An_advanced_clock_keeps_what_it_reached_across_a_reboot()
    {
        var clock = new TrustedClock(1000, 100).Advance(wall: 500, uptime: 400);
        Assert.Equal(1300, clock.Now(wall: 600, uptime: 5));
    }

    private const long Day = 24 * 60 * 60;

    // An entitlement issued at 10 000 for seven days, the clock anchored at its signed time.
    [Theory]
    [InlineData(1 * Day, Grace.Active)]
    [InlineData(6 * Day + 1, Grace.NearingExpiry)]
    [InlineData(7 * Day, Grace.Expired)]
    public void Grace_runs_out_even_when_the_wall_clock_is_set_back(long elapsed, Grace expected)
    {
        const long issuedAt = 10_000, uptime = 50;
        var clock = TrustedClock.FromServer(issuedAt, uptime);
        var now = clock.Now(wall: issuedAt - 365 * Day, uptime: uptime + elapsed);
        Assert.Equal(expected, EntitlementGrace.State(issuedAt + 7 * Day, issuedAt, now));
    }

    [Theory]
    [InlineData(600, 601)] // the check lands a second after expiry
    [InlineData(0, 900)]
    [InlineData(900, 900)]
    public void The_next_check_comes_at_expiry_when_that_is_sooner(long remaining, long expectedSeconds)
        => Assert.Equal(TimeSpan.FromSeconds(expectedSeconds), EntitlementGrace.NextCheck(remaining));
}
