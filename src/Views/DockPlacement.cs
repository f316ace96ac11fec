using System.Windows;
using DORDEDOR.Auth;

namespace DORDEDOR.Views;

/// <summary>
/// Dock placement: the chosen edge is stored as a single <see cref="Preferences"/>
/// value, and the window and content bounds are computed from the work area.
/// </summary>
public static class DockPlacement
{
    /// <summary>
    /// Any change to this key leaves the edge that was already saved unread, so the dock reverts to
    /// DefaultEdge.
    /// </summary>
    private const string EdgeSettingKey = "dordedor.dock.edge.v1";

    /// <summary>Width of the dock band when anchored to a vertical edge.</summary>
    public const double VerticalBandThickness = 530;
    /// <summary>Height of the dock band when anchored to a horizontal edge.</summary>
    public const double HorizontalBandThickness = 300;
    /// <summary>Gap between the dock and the screen edge it is anchored to.
    /// Expressed as a dock-level inset (rather than lengthening the window) so the
    /// strip still spans the full screen end to end.</summary>
    public const double ScreenEdgeGap = 28;

    /// <summary>Fraction of the usable edge length kept free at each end of the dock,
    /// clamped to [<see cref="MinEndInset"/>, <see cref="MaxEndInset"/>].</summary>
    public const double EndInsetFraction = 0.06;
    public const double MinEndInset = 40;
    public const double MaxEndInset = 96;
    public const DockEdge DefaultEdge = DockEdge.Left;

    /// <summary>
    /// The dock's distance from each end of its screen edge.
    /// </summary>
    public static double EndInset(double usableEdgeLength) =>
        Math.Clamp(usableEdgeLength * EndInsetFraction, MinEndInset, MaxEndInset);

    /// <summary>EndInset for a screen's work area along the given edge's own axis.</summary>
    public static double EndInset(DockEdge edge, Rect workArea) =>
        EndInset(IsVertical(edge) ? workArea.Height : workArea.Width);

    public static bool IsVertical(DockEdge edge) => edge is DockEdge.Left or DockEdge.Right;

    /// <summary>The saved edge if one was stored and still parses, else
    /// <see cref="DefaultEdge"/>.</summary>
    public static DockEdge LoadEdge()
    {
        var saved = Preferences.Get(EdgeSettingKey);
        // A missing, empty or unparseable value, or a name that no longer exists in the enum,
        // falls back to DefaultEdge. Because ignoreCase is true, "left" also matches Left.
        if (!string.IsNullOrEmpty(saved)
            && Enum.TryParse<DockEdge>(saved, ignoreCase: true, out var edge))
            return edge;

        return DefaultEdge;
    }

    public static void SaveEdge(DockEdge edge)
    {
        // Saved as the enum name rather than its number, so reordering DockEdge does not change
        // what is loaded back.
        Preferences.Set(EdgeSettingKey, edge.ToString());
    }

    /// <summary>The dock's bounds on its anchored edge for the primary work area
    /// (SystemParameters.WorkArea).</summary>
    public static Rect ComputeBounds(DockEdge edge) => ComputeBounds(edge, SystemParameters.WorkArea);

    /// <summary>The dock window's frame for the given edge and work area: band
    /// thickness plus the screen-edge gap, anchored flush against its edge and full
    /// length along it (end gaps are applied as content inset padding).</summary>
    public static Rect ComputeWindowBounds(DockEdge edge, Rect workArea)
    {
        if (IsVertical(edge))
        {
            // The window includes the edge gap, so it sits flush against the work-area edge; the
            // gap itself comes back as padding in ContentInset.
            const double Width = ScreenEdgeGap + VerticalBandThickness; // 28 + 530
            return new Rect(
                edge == DockEdge.Left ? workArea.Left : workArea.Right - Width,
                workArea.Top,
                Width,
                workArea.Height);
        }

        const double Height = ScreenEdgeGap + HorizontalBandThickness; // 28 + 300
        // Along a horizontal edge the window spans the full work-area width; the end gaps come
        // from ContentInset, not from the frame.
        var top = edge == DockEdge.Top ? workArea.Top : workArea.Bottom - Height;
        return new Rect(workArea.Left, top, workArea.Width, Height);
    }

    /// <summary>The dock content's padding inside its window: ScreenEdgeGap on the
    /// anchored edge, nothing on the opposite side, and the end inset at both ends.</summary>
    public static Thickness ContentInset(DockEdge edge, Rect workArea)
    {
        var end = EndInset(edge, workArea);
        // Each case has to mirror ComputeWindowBounds: the gap goes on the anchored side and the
        // end inset on the two ends along the edge. Bottom is the fallthrough case.
        return edge switch
        {
            DockEdge.Left => new Thickness(ScreenEdgeGap, end, 0, end),
            DockEdge.Right => new Thickness(0, end, ScreenEdgeGap, end),
            DockEdge.Top => new Thickness(end, ScreenEdgeGap, end, 0),
            _ => new Thickness(end, 0, end, ScreenEdgeGap),
        };
    }

    /// <summary>The dock band's bounds for a given edge and work area: offset by the
    /// screen-edge gap from its edge and shortened by the end inset at both ends.</summary>
    public static Rect ComputeBounds(DockEdge edge, Rect workArea)
    {
        // These are the band's own bounds, equal to the window frame minus ContentInset. Example:
        // Left on a 1000-high area starting at 0,0 gives (28, 60, 530, 880).
        if (IsVertical(edge))
        {
            var end = EndInset(edge, workArea);
            var y = workArea.Top + end;
            // This assumes the usable length is larger than twice the end inset (at least 80). A
            // shorter area makes the height negative, and Rect throws on that.
            var height = workArea.Height - 2 * end;
            var x = edge == DockEdge.Left
                ? workArea.Left + ScreenEdgeGap
                : workArea.Right - ScreenEdgeGap - VerticalBandThickness;
            return new Rect(x, y, VerticalBandThickness, height);
        }

        {
            var end = EndInset(edge, workArea);
            var x = workArea.Left + end;
            // The same rule applies here as for the vertical case: a width at or below twice the
            // end inset makes Rect throw.
            var width = workArea.Width - 2 * end;
            var y = edge == DockEdge.Top
                ? workArea.Top + ScreenEdgeGap
                : workArea.Bottom - ScreenEdgeGap - HorizontalBandThickness;
            return new Rect(x, y, width, HorizontalBandThickness);
        }
    }
}
