/*
 * Checks two small dock decisions: the plan badge an account gets, and which video variant suits
 * the tallest display. The badge test passes the flags through AccountStatus.Resolve before
 * DockPlanBadge.Resolve, and the variant test builds a Loop whose VideoUrls map holds the listed
 * heights.
 */
using DORDEDOR.Models;
using DORDEDOR.Services;
using DORDEDOR.Views;

namespace DORDEDOR.Tests;

public class DockPlanBadgeTests
{
    [Theory]
    [InlineData(true, true, false, null)]
    [InlineData(true, false, true, "TRIAL")]
    [InlineData(false, false, false, "FREE")]
    public void Only_full_access_hides_the_badge_and_every_shown_badge_opens_the_paywall(
        bool signedIn, bool paying, bool trial, string? label)
    {
        // The badge is read from the resolved account status, so these rows also test how
        // AccountStatus combines the three flags; null is passed as its fourth input in every row.
        var badge = DockPlanBadge.Resolve(AccountStatus.Resolve(signedIn, paying, trial, null));
        Assert.Equal(label, DockPlanBadge.Label(badge));
        Assert.Equal(label is not null, DockPlanBadge.OpensPaywall(badge));
    }
}

public class ResolutionUpgradeVariantTests
{
    // ResolutionUpgrade fetches the variant the tallest display wants; null falls back to the master.
    [Theory]
    [InlineData(1080, "1080,1440", "1080")]
    [InlineData(1200, "1080,1440", "1440")]
    [InlineData(1200, "1080", null)]
    [InlineData(2160, "1080,1440", null)]
    [InlineData(1080, null, null)]
    public void The_tallest_display_picks_a_variant_the_loop_offers(int height, string? variants, string? expected)
    {
        // Each variant name maps to a URL ending in that name, and a null variants string leaves
        // the map null, which must give a null result.
        var urls = variants?.Split(',').ToDictionary(v => v, v => $"https://media.example/{v}.mp4");
        var loop = new Loop("aurora", "Aurora", "", false, Array.Empty<string>(), 0, VideoUrls: urls);
        // Per the rows, the smallest offered variant at or above the height wins: 1200 skips 1080
        // for 1440, and 2160 is above every offered variant, so none is picked.
        Assert.Equal(expected, loop.VariantForLargestDisplay(height));
    }
}
