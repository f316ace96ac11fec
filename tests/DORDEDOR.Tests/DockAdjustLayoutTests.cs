/*
 * Pins DockAdjustLayout's geometry. SwatchAt maps a horizontal offset to a swatch index, or null
 * for gaps and offsets outside the row. SwatchOffset and SwatchWidth bound where each swatch is
 * drawn, and ContentExtent, ViewportWidth and MaxScrollOffset bound scrolling.
 */
using DORDEDOR.Views;

namespace DORDEDOR.Tests;

public class DockAdjustLayoutTests
{
    /// <summary>
    /// With three swatches, 95.9 is still swatch 0, 96 to 116.9 fall in the gap, 117 starts swatch
    /// 1, and both -1 and 319 lie outside the row.
    /// </summary>
    [Theory]
    [InlineData(95.9, 0)]
    // The spacing after a swatch and the separator band after the first belong to none.
    [InlineData(96, null)]
    [InlineData(116.9, null)]
    [InlineData(117, 1)]
    [InlineData(-1, null)]
    [InlineData(319, null)]
    public void Hit_test_finds_the_swatch_under_the_pointer(double x, int? expected)
        => Assert.Equal(expected, DockAdjustLayout.SwatchAt(x, 3));

    [Fact]
    public void Every_swatch_is_hit_where_it_is_drawn_and_the_last_can_be_scrolled_to()
    {
        // For every look, the left edge and a point 0.1 short of the right edge must both hit that
        // swatch. The content ends at the last swatch's right edge, and three swatches need no
        // scrolling.
        var count = DORDEDOR.Media.Look.All.Count;
        for (var i = 0; i < count; i++)
        {
            var left = DockAdjustLayout.SwatchOffset(i);
            Assert.Equal(i, DockAdjustLayout.SwatchAt(left, count));
            Assert.Equal(i, DockAdjustLayout.SwatchAt(left + DockAdjustLayout.SwatchWidth - 0.1, count));
        }
        var lastRight = DockAdjustLayout.SwatchOffset(count - 1) + DockAdjustLayout.SwatchWidth;
        Assert.Equal(lastRight, DockAdjustLayout.ContentExtent(count));
        Assert.Equal(lastRight - DockAdjustLayout.ViewportWidth, DockAdjustLayout.MaxScrollOffset(count));
        Assert.Equal(0, DockAdjustLayout.MaxScrollOffset(3));
    }

    [Theory]
    [InlineData(DockAdjustPhase.Browsing, false, 133)]
    [InlineData(DockAdjustPhase.Browsing, true, 180)]
    [InlineData(DockAdjustPhase.Naming, true, 60)]
    public void Control_area_grows_with_an_open_slider_and_shrinks_to_the_name_row(DockAdjustPhase phase, bool expanded, double height)
        => Assert.Equal(height, DockAdjustLayout.ControlAreaHeight(phase, expanded));
}
