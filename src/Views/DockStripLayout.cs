using System;

namespace DORDEDOR.Views;

/// <summary>The shelf maths — pure functions of (slotCount, viewportExtent, scrollOffset), no WPF state.
/// The tile is one shape: a 16:9 rectangle whose width magnifies on the dock.</summary>
public static class DockStripLayout
{
    /// <summary>Aspect of all tiles: 16:9.</summary>
    public const double TileAspect = 16.0 / 9.0;

    /// <summary>Gap between slots along the screen edge.</summary>
    public const double SlotSpacing = 10;

    /// <summary>
    /// For example, a 264-wide tile is 148.5 high.
    /// </summary>
    public static double HeightForWidth(double width) => width / TileAspect;

    /// <summary>Along-axis extent of one slot at full rest width (264 wide tile).</summary>
    public static double SlotExtent(bool vertical) => vertical ? HeightForWidth(264) : 264;

    /// <summary>Along-axis pitch between slot starts: slot extent + gap.</summary>
    public static double SlotPitch(bool vertical) => SlotExtent(vertical) + SlotSpacing;

    /// <summary>
    /// Slot 2 on a horizontal strip starts at 2 × 274 = 548.
    /// </summary>
    public static double SlotOffset(int index, bool vertical) => index * SlotPitch(vertical);
    public static double SlotCentre(int index, bool vertical) => SlotOffset(index, vertical) + SlotExtent(vertical) / 2;

    /// <summary>Total along-axis extent of the content: one extent per slot + (count − 1) gaps.</summary>
    public static double ContentExtent(int slotCount, bool vertical)
        => slotCount <= 0 ? 0 : slotCount * SlotPitch(vertical) - SlotSpacing;

    /// <summary>
    /// Never negative, so content shorter than the viewport cannot scroll.
    /// </summary>
    public static double MaxScrollOffset(int slotCount, double viewportExtent, bool vertical)
        => Math.Max(0, ContentExtent(slotCount, vertical) - viewportExtent);

    /// <summary>Column cross-extent: vertical = 230; horizontal = the height of a 230-wide tile.</summary>
    public static double ColumnExtent(bool vertical) => vertical ? 230 : HeightForWidth(230);

    /// <summary>Slot under a along-axis point measured from the INNER end of the content: floor(p / slotPitch);
    /// a point in the gap past a tile hits no slot.</summary>
    public static int? SlotAt(double alongInContent, int slotCount, bool vertical)
    {
        // Negative points and empty strips hit nothing.
        if (slotCount <= 0 || alongInContent < 0) return null;
        int slot = (int)Math.Floor(alongInContent / SlotPitch(vertical));
        if (slot < 0 || slot >= slotCount) return null;
        // For example, at 270 the floor gives slot 0, but 270 − 0 exceeds 264, so the point lies
        // in the gap and returns null.
        return alongInContent - SlotOffset(slot, vertical) <= SlotExtent(vertical) ? slot : null;
    }

    /// <summary>Empty space past a tile's end on the cross axis isn't part of it — no hot zone there.</summary>
    public static bool CrossHitsTile(double crossFromColumnStart, double renderedCrossExtent, DockEdge edge)
    {
        // On the right edge tiles are right-aligned in the column, so the hot band runs from
        // columnExtent − rendered to columnExtent.
        if (edge == DockEdge.Right)
        {
            var columnExtent = ColumnExtent(vertical: true);
            return crossFromColumnStart >= columnExtent - renderedCrossExtent && crossFromColumnStart <= columnExtent;
        }
        return crossFromColumnStart >= 0 && crossFromColumnStart <= renderedCrossExtent;
    }

    /// <summary>Range of slot indices that overlap the viewport at the current scroll offset, with overscan each side.</summary>
    public static (int First, int Last) VisibleSlots(double scrollOffset, double viewportExtent, int slotCount, bool vertical, int overscan)
    {
        // (0, −1) makes any first..last loop run zero times.
        if (slotCount <= 0) return (0, -1); // empty range
        var pitch = SlotPitch(vertical);
        int first = (int)Math.Floor(scrollOffset / pitch) - overscan;
        // With scroll 0, viewport 600, pitch 274 and overscan 1: first = −1 clamped to 0, last = 2
        // + 1 = 3.
        int last = (int)Math.Floor((scrollOffset + viewportExtent) / pitch) + overscan;
        return (Math.Max(0, first), Math.Min(slotCount - 1, last));
    }
}
