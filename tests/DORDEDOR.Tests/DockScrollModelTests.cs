/*
 * Tests DockScrollModel, the dock strip's scroll state that is advanced by Tick, and the chevron
 * and page helpers in DockScrollAffordances. The model keeps an offset between zero and a maximum
 * and moves it by wheel glides, by held chevrons with a target velocity, and by pages with an
 * exact target. Every motion advances only through repeated Tick calls until IsMoving turns false.
 */
using DORDEDOR.Views;

namespace DORDEDOR.Tests;

public class DockScrollModelTests
{
    /// <summary>
    /// Sets the maximum first and then the offset, which the model clamps into 0 to max.
    /// </summary>
    static DockScrollModel Model(double max, double offset = 0)
    {
        var model = new DockScrollModel();
        model.SetMaxOffset(max);
        model.SetOffset(offset);
        return model;
    }

    static void Settle(DockScrollModel model)
    {
        // Caps the loop at 1200 ticks, so a motion that never settles fails the assert instead of
        // looping forever.
        for (var i = 0; i < 1200 && model.IsMoving; i++) model.Tick();
        Assert.False(model.IsMoving);
    }

    [Fact]
    public void The_offset_stays_within_zero_and_the_maximum()
    {
        // 900 is clamped to 500, lowering the maximum later pulls the offset down to 200, and a
        // negative offset becomes 0.
        var model = Model(500, offset: 900);
        Assert.Equal(500, model.Offset);
        model.SetMaxOffset(200);
        Assert.Equal(200, model.Offset);
        model.SetOffset(-50);
        Assert.Equal(0, model.Offset);
    }

    [Theory]
    [InlineData(1, 100, 220)]
    [InlineData(-1, 50, 0)]
    public void A_wheel_notch_glides_toward_its_sign_and_stops_at_the_end(double notches, double start, double expected)
    {
        var model = Model(1000, start);
        model.WheelNotch(notches);
        Assert.True(model.IsMoving);
        Settle(model);
        Assert.Equal(expected, model.Offset);
    }

    [Fact]
    public void A_held_chevron_runs_at_850_until_the_end_and_drops_its_target_there()
    {
        var model = Model(100, 50);
        model.BeginChevron(-1);
        // Holding the backward chevron sets the target velocity to -850 at once, and reaching 0
        // resets it to 0 so the motion can settle.
        Assert.Equal(-850, model.TargetVelocity);
        Settle(model);
        Assert.Equal(0, model.Offset);
        Assert.Equal(0, model.TargetVelocity);
    }

    [Fact]
    public void A_released_chevron_coasts_to_a_stop_inside_the_content()
    {
        var model = Model(100_000);
        model.BeginChevron(1);
        // 120 ticks bring the velocity up to the 850 target, to zero decimal places.
        for (var i = 0; i < 120; i++) model.Tick();
        Assert.Equal(850, model.Velocity, 0);
        model.EndChevron();
        Settle(model);
        // After release the strip slows down and stops between 700 and 1000, far short of the
        // 100000 maximum.
        Assert.InRange(model.Offset, 700, 1000);
    }

    [Fact]
    public void Pages_land_exactly_and_a_page_during_a_page_goes_on_from_its_target()
    {
        var model = Model(1000, 100);
        // The second page starts from the first page's target of 400, not from the current offset,
        // so the two pages land exactly on 700.
        model.PageBy(300);
        model.Tick();
        Assert.True(model.IsPaging);
        model.PageBy(300);
        Settle(model);
        Assert.Equal(700, model.Offset);
        Assert.False(model.IsPaging);
        // A page past the end stops exactly at the maximum of 1000.
        model.PageBy(900);
        Settle(model);
        Assert.Equal(1000, model.Offset);
    }
}

public class DockScrollAffordancesTests
{
    [Theory]
    [InlineData(-1, 0.4, 500, false)]
    [InlineData(-1, 1, 500, true)]
    [InlineData(1, 499.6, 500, false)]
    [InlineData(1, 499, 500, true)]
    [InlineData(0, 200, 500, false)]
    public void A_chevron_acts_only_while_the_strip_can_move_its_way(int direction, double offset, double max, bool expected)
        => Assert.Equal(expected, DockScrollAffordances.CanScroll(direction, offset, max));

    [Fact]
    public void A_page_is_three_slots_along_the_strip_in_the_asked_direction()
    {
        // The slot pitch depends on the boolean, and a negative direction gives a negative
        // distance.
        Assert.Equal(3 * DockStripLayout.SlotPitch(false), DockScrollAffordances.PageDistance(1, false));
        Assert.Equal(-3 * DockStripLayout.SlotPitch(true), DockScrollAffordances.PageDistance(-1, true));
    }
}
