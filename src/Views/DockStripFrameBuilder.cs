using System;
using System.Collections.Generic;

namespace DORDEDOR.Views;

/// <summary>One tile's frame: its slot index, along/cross offsets within the strip and its rendered size.</summary>
public readonly record struct DockTileFrame(
    int Index, double AlongOffset, double CrossOffset, double Width, double Height);

/// <summary>The virtualised strip as data: which tiles are alive this frame, and exactly where.</summary>
public static class DockStripFrameBuilder
{
    /// <summary>
    /// Tiles outside the visible range plus overscan get no frame; an empty or fully scrolled-past
    /// strip returns an empty list.
    /// </summary>
    public static IReadOnlyList<DockTileFrame> Build(
        DockEdge edge, double scrollOffset, double viewportExtent, int slotCount,
        double? pointerAlongAxis, int? selectedIndex, int overscan)
    {
        var vertical = DockPlacement.IsVertical(edge);
        var (first, last) = DockStripLayout.VisibleSlots(scrollOffset, viewportExtent, slotCount, vertical, overscan);
        var frames = new List<DockTileFrame>(Math.Max(0, last - first + 1));
        if (last < first) return frames;

        var extent = DockStripLayout.SlotExtent(vertical);
        // A null pointer means no hover, and the pointer position then plays no part in
        // magnification.
        var hovering = pointerAlongAxis.HasValue;
        // The pointer is viewport-relative; adding the scroll offset puts it in content
        // coordinates to match slot centres.
        var pointer = (pointerAlongAxis ?? 0) + scrollOffset;
        for (int i = first; i <= last; i++)
        {
            // Distance is measured to the rest slot centre, so magnified neighbours don't shift
            // what the pointer measures against.
            var centreDistance = Math.Abs(pointer - DockStripLayout.SlotCentre(i, vertical));
            int? stepsFromSelected = selectedIndex is { } s ? i - s : null;
            var width = DockTileMagnification.Width(hovering, centreDistance, stepsFromSelected);
            var height = DockStripLayout.HeightForWidth(width);
            // Along-axis the tile stays centred in its slot.
            var along = DockStripLayout.SlotOffset(i, vertical) - scrollOffset + (extent - (vertical ? height : width)) / 2;
            // Right edge: the tile hugs the far side of the column.
            var cross = edge == DockEdge.Right ? DockStripLayout.ColumnExtent(true) - width : 0;
            frames.Add(new DockTileFrame(i, along, cross, width, height));
        }
        return frames;
    }
}
