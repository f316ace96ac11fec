namespace DORDEDOR.Views;

/// <summary>The rules behind the dock strip's chevrons: when one can act, and how far a page goes.</summary>
public static class DockScrollAffordances
{
    // A page moves three whole slots; a smaller remainder at the ends is closed by the clamp.
    private const int PageSlots = 3;

    // Offsets within half a unit of an end count as at that end.
    private const double EndTolerance = 0.5;

    /// <summary>Whether paging in <paramref name="direction"/> (-1 back, +1 forward) would move.</summary>
    public static bool CanScroll(int direction, double offset, double maxOffset) =>
        direction < 0 ? offset > EndTolerance
        : direction > 0 && offset < maxOffset - EndTolerance;

    /// <summary>The signed distance of one page along the strip.</summary>
    public static double PageDistance(int direction, bool isVertical) =>
        Math.Sign(direction) * PageSlots * DockStripLayout.SlotPitch(isVertical);
}
