/*
 * Checks DockTileMagnification.Width, which sizes a dock tile between a resting 230 and a full 264
 * from pointer activity, pointer distance and an optional step count.
 */
using DORDEDOR.Views;

namespace DORDEDOR.Tests;

public class DockTileMagnificationTests
{
    /// <summary>
    /// Inactive with no steps rests at 230, active at distance 0 reaches 264, and 400 away falls
    /// back to 230; a step count of 0 gives full width even when inactive and far.
    /// </summary>
    [Theory]
    [InlineData(false, 0, null, 230)]
    [InlineData(true, 0, null, 264)]
    [InlineData(true, 400, null, 230)]
    [InlineData(false, 1000, 0, 264)]
    public void Tiles_rest_at_230_and_grow_to_264_under_the_pointer_or_when_selected(bool active, double distance, int? steps, double width) =>
        Assert.Equal(width, DockTileMagnification.Width(active, distance, steps), 6);

    [Fact]
    public void Magnification_falls_off_with_the_pointer_distance()
    {
        var near = DockTileMagnification.Width(true, 100, null);
        var far = DockTileMagnification.Width(true, 250, null);
        Assert.InRange(far, 230.001, near - 0.001);
        Assert.True(near < 264);
    }
}
