/*
 * Checks SwatchGrader.GradeBgra at strength 1.0. The original look returns equal bytes, while any
 * other look alters the colour bytes and leaves every alpha byte, each fourth from index 3, as it
 * was.
 */
using DORDEDOR.Media;

namespace DORDEDOR.Tests;

public class SwatchGraderTests
{
    // BGRA pixels: dark, mid, bright, and one half transparent.
    private static readonly byte[] Frame = [10, 20, 30, 255, 128, 100, 90, 255, 240, 250, 255, 255, 60, 180, 40, 128];

    [Fact]
    public void The_original_look_leaves_pixels_as_they_are()
        => Assert.Equal(Frame, SwatchGrader.GradeBgra(Frame, Look.Original, 1.0));

    [Fact]
    public void A_look_changes_colour_but_keeps_alpha()
    {
        var look = Look.All.First(l => !l.IsOriginal);
        var graded = SwatchGrader.GradeBgra(Frame, look, 1.0);

        Assert.NotEqual(Frame, graded);
        for (int i = 3; i < Frame.Length; i += 4) Assert.Equal(Frame[i], graded[i]);
    }
}
