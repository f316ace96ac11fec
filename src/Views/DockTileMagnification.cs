namespace DORDEDOR.Views;

/// <summary>How wide a dock tile renders: the rest width, magnified near the pointer and on the selected tile.</summary>
public static class DockTileMagnification
{
    /// <summary>A tile's width at rest.</summary>
    private const double RestWidth = 230;

    /// <summary>A tile's width under the pointer, and the selected tile's.</summary>
    private const double MaxWidth = 264;

    /// <summary>The pointer distance where magnification ends: about one and a half slots.</summary>
    private const double Reach = 400;

    /// <summary>
    /// The width for a tile whose rest centre lies <paramref name="distance"/> from the pointer.
    /// Without a pointer (<paramref name="isActive"/> false) only the selected tile
    /// (<paramref name="stepsFromSelected"/> 0) is magnified.
    /// </summary>
    public static double Width(bool isActive, double distance, int? stepsFromSelected)
    {
        // A cosine bell: full at the pointer, easing to nothing at Reach, so neighbours grow smoothly.
        var pointer = isActive && distance < Reach ? (1 + Math.Cos(Math.PI * distance / Reach)) / 2 : 0;
        var selected = stepsFromSelected == 0 ? 1 : 0;
        return RestWidth + (MaxWidth - RestWidth) * Math.Max(pointer, selected);
    }
}
