/*
 * Tests how the dock preview picks its buttons and how hero titles are stacked.
 * DockPreviewActions.Plan turns one DockPreviewActionInputs value into a DockPreviewActionPlan of
 * circles, an optional ghost button, a primary label, an arrow flag, a style and a tooltip, and
 * locked and unlocked wallpapers follow separate rules. HeroTitleFormatter.Stack upper-cases a
 * name and breaks it at most once.
 */
using DORDEDOR.Views;

namespace DORDEDOR.Tests;

public class DockPreviewActionsTests
{
    [Theory]
    [InlineData(true, "BUY THIS WALLPAPER", "$1.55")]
    [InlineData(false, null, null)]
    public void A_locked_wallpaper_gets_unlock_and_a_buy_ghost_only_when_it_can_be_sold(bool purchasable, string? ghost, string? tooltip)
    {
        // A subscription and several displays don't matter while it is locked.
        var plan = DockPreviewActions.Plan(new DockPreviewActionInputs
        {
            Purchasable = purchasable, BuyPriceLabel = "$1.55", HasSubscription = true, DisplayCount = 2, OnEveryDisplay = true,
        });

        // The expected plan copies plan.Circles so that the record comparison checks every other
        // field, and the circles are then checked on their own to be empty. The tooltip carries
        // the price only when a buy ghost is shown.
        Assert.Equal(new DockPreviewActionPlan(plan.Circles, ghost, "UNLOCK", false, DockPreviewPrimaryStyle.FullGradient, tooltip), plan);
        Assert.Empty(plan.Circles);
    }

    [Theory]
    [InlineData(1, true, false, false, "SET AS WALLPAPER")]
    // Several displays without a subscription: all-displays wording, but no displays circle.
    [InlineData(2, false, false, false, "SET ON ALL DISPLAYS")]
    [InlineData(1, false, true, false, "REMOVE WALLPAPER")]
    [InlineData(3, true, true, true, "REMOVE FROM ALL DISPLAYS")]
    public void An_unlocked_wallpaper_sets_or_removes_with_a_displays_circle_for_subscribers(
        int displays, bool subscribed, bool onEvery, bool displaysCircle, string label)
    {
        // Purchasable is set while unlocked, so these rows show that being for sale adds no ghost
        // once the wallpaper is unlocked.
        var plan = DockPreviewActions.Plan(new DockPreviewActionInputs
        {
            Unlocked = true, DisplayCount = displays, HasSubscription = subscribed, OnEveryDisplay = onEvery, Purchasable = true,
        });

        // Adjust, Favourite and Playlist are present in this order in every row; Displays is added
        // last only for a subscriber with more than one display.
        var circles = new List<DockPreviewCircle> { DockPreviewCircle.Adjust, DockPreviewCircle.Favourite, DockPreviewCircle.Playlist };
        if (displaysCircle) circles.Add(DockPreviewCircle.Displays);
        Assert.Equal(circles, plan.Circles);
        Assert.Null(plan.GhostLabel);
        Assert.Equal(label, plan.PrimaryLabel);
        // Only setting carries an arrow, and removal from every display switches to the pink ghost
        // style.
        Assert.Equal(!onEvery, plan.PrimaryCarriesArrow);
        Assert.Equal(onEvery ? DockPreviewPrimaryStyle.PinkGhost : DockPreviewPrimaryStyle.BrandGradient, plan.PrimaryStyle);
    }
}

public class HeroTitleFormatterTests
{
    /// <summary>
    /// Numerals such as 2 or II stay with the word next to them: Star Wars 2 breaks after STAR,
    /// Rocky II stays on one line, and a leading II becomes the first unit. Extra spaces collapse,
    /// and a null name gives an empty string.
    /// </summary>
    [Theory]
    [InlineData("Star Wars 2", "STAR\nWARS 2")]
    [InlineData("Rocky II", "ROCKY II")]
    [InlineData("II Neon  City", "II\nNEON CITY")]
    [InlineData("  neon  ", "NEON")]
    [InlineData(null, "")]
    public void Title_stacks_its_first_unit_above_the_rest_keeping_numerals_with_their_word(string? name, string expected)
        => Assert.Equal(expected, HeroTitleFormatter.Stack(name!));
}
