/*
 * Holds the pixel geometry of the context menu sheet and turns it into positions: column lefts,
 * row centres, and a height that grows with the longer column. It also places the menu relative to
 * its pill, either inside a host area or on screen beside the dock band. All members are static.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace DORDEDOR.Views;

// The context menu is a 310px side-by-side sheet — Library | divider | Collections.
public static class DockContextMenuLayout
{
    public const double FrameWidth = 310.0;
    public const double ColumnWidth = 148.0;
    public const double DividerThickness = 1.0;
    public const double FramePadding = 6.5;
    public const double HeaderInset = 14.5;
    public const double LabelInset = 34.0;
    public const double HighlightInset = 4.0;
    public const double HighlightWidth = 140.0;
    public const double CheckmarkInset = 14.5;
    public const double FrameRadius = 12.0;
    public const double HighlightRadius = 8.0;
    public const double RowPitch = 28.0;
    public const double RowHeight = 26.0;
    public const double HeaderCenterY = 20.5;
    public const double FirstRowCenterY = 46.0;
    public const double TailPadding = 23.0;
    public const double DividerTop = 16.5;
    public const double AnchorOffset = 40.0;

    /// <summary>
    /// Column 0 starts at 6.5; column 1 starts at 6.5 + 149 = 155.5, just past the 1px divider.
    /// </summary>
    public static double ColumnLeft(int column) =>
        FramePadding + column * (ColumnWidth + DividerThickness);

    /// <summary>
    /// Half of FrameWidth (310 / 2).
    /// </summary>
    public static double DividerCenterX { get { return 155.0; } }

    public static double RowCenterY(int index) => FirstRowCenterY + index * RowPitch;

    /// <summary>
    /// Sized by the longer column, with at least one row. For example, 3 library rows and 5
    /// collection rows give 46 + 4 × 28 + 23 = 181, and no rows at all still give 69.
    /// </summary>
    public static double FrameHeight(int libraryRows, int collectionRows)
    {
        int rows = Math.Max(Math.Max(libraryRows, collectionRows), 1);
        return FirstRowCenterY + (rows - 1) * RowPitch + TailPadding;
    }

    /// <summary>
    /// Insets the divider 16.5 at top and bottom: a frame of 181 gives 148, and frames under 33
    /// give 0.
    /// </summary>
    public static double DividerHeight(double frameHeight) =>
        Math.Max(0, frameHeight - DividerTop * 2.0);

    /// <summary>
    /// On the right edge the menu opens leftwards from the pill's right side; on other edges it
    /// starts 40px in from the pill's left. Both coordinates are then kept inside the host.
    /// </summary>
    public static Point Origin(Rect pill, Size menu, Size host, DockEdge edge)
    {
        double x = edge == DockEdge.Right ? pill.Right - AnchorOffset - menu.Width : pill.Left + AnchorOffset;
        double y = pill.Top;
        return new Point(Clamp(x, menu.Width, host.Width), Clamp(y, menu.Height, host.Height));
    }

    /// <summary>
    /// Places the menu 8px outside the dock band. The cross-axis coordinate follows the pill but is
    /// clamped to the work area; Math.Max is applied last, so a menu larger than the work area pins
    /// to its top or left.
    /// </summary>
    public static Point ScreenOrigin(Rect pill, Size menu, Rect band, Rect work, DockEdge edge)
    {
        if (DockPlacement.IsVertical(edge))
        {
            double x = edge == DockEdge.Left ? band.Right + 8.0 : band.Left - 8.0 - menu.Width;
            double top = Math.Max(work.Top, Math.Min(pill.Top, work.Bottom - menu.Height));
            return new Point(x, top);
        }
        double y = edge == DockEdge.Top ? band.Bottom + 8.0 : band.Top - 8.0 - menu.Height;
        return new Point(
            Math.Max(work.Left, Math.Min(pill.Left, work.Right - menu.Width)),
            y);
    }

    /// <summary>
    /// Host width 800, menu width 310 and x 600 give 490; a menu larger than the host gives 0.
    /// </summary>
    private static double Clamp(double value, double extent, double available) =>
        Math.Max(0, Math.Min(value, available - extent));
}
