using DORDEDOR.Services;
using static DORDEDOR.Services.EntitlementTrust;

namespace DORDEDOR.Tests;

public class EntitlementTrustTests
{
    private const long Seen = 1_700_000_000;

    [Theory]
    // A lower version is a replay, however fresh.
    [InlineData(4, Seen + 999, RejectReason.VersionReplay, 5, Seen, false)]
    // Issued more than five minutes before the newest seen is stale, whatever its version.
    [InlineData(9, Seen - 301, RejectReason.Stale, 5, Seen, false)]
    // Inside the skew tolerance it is accepted, but neither mark goes back and the clock stays.
    [InlineData(5, Seen - 300, RejectReason.None, 5, Seen, false)]
    // Only a strictly newer issuedAt moves the clock.
    [InlineData(7, Seen + 60, RejectReason.None, 7, Seen + 60, true)]
    public void Replays_and_stale_payloads_are_refused_and_marks_never_roll_back(
        int version, long issuedAt, RejectReason reason, int highWater, long lastIssued, bool movesClock)
        => Assert.Equal(new Result(reason, highWater, lastIssued, movesClock), Evaluate(5, Seen, version, issuedAt));
}

public class PlaybackGateTests
{
    [Theory]
    [InlineData(false, false, false, false)]
    [InlineData(true, false, false, true)]
    public void A_loop_plays_when_free_owned_or_entitled(bool free, bool owned, bool entitled, bool allowed)
        => Assert.Equal(allowed, PlaybackGate.Allowed(free, owned, entitled));
}
