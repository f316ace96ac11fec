/*
 * Checks that UpdateChecker.FetchNewerAsync, run against the StandIn collection's backend, returns
 * the feed's release only for an older build; an equal version gives null.
 */
using DORDEDOR.Services;

namespace DORDEDOR.Tests;

[Collection("StandIn")]
public class UpdateCheckerTests
{
    // The stand-in's feed names version 1.0.0.
    [Theory]
    [InlineData("0.9.5", true)]
    [InlineData("1.0.0", false)]
    public async Task The_feed_is_offered_only_when_newer_than_this_build(string current, bool offered)
    {
        var release = await UpdateChecker.FetchNewerAsync(Version.Parse(current));
        Assert.Equal(offered, release is not null);
        if (release is { } r)
            Assert.Equal(("1.0.0", "https://updates.example/dordedor/download"), (r.Version, r.Url));
    }
}
