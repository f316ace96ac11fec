/*
 * Supplies fixed sizes and per-edge choices for the dock's chrome: whether it runs horizontally or
 * vertically, which edges align right or bottom, and heights taken from DockStripLayout. Every
 * member is static and keeps no state.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using DORDEDOR.Views;

namespace DORDEDOR.Views;

public static class DockChromeLayout
{
    public const double NameReserve = 60;

    public const double ControlGap = 8;
    public const double WordmarkToControlsGap = 8;

    public const double PlanBadgeGap = 15.5;
    public const double PlanBadgeRowGap = 8;
    public const double ControlsToStripGap = 10;

    public const double ControlDiameter = 28;

    public static DockChromeArrangement ArrangementFor(DockEdge edge) =>
        DockPlacement.IsVertical(edge)
            ? DockChromeArrangement.Vertical
            : DockChromeArrangement.Horizontal;

    public static IReadOnlyList<DockChromeControl> ControlOrder(DockEdge edge) =>
        Array.Empty<DockChromeControl>();

    /// <summary>
    /// Returns 230 for the horizontal arrangement; the vertical arrangement gets NaN instead of a
    /// width.
    /// </summary>
    public static double BlockWidthFor(DockEdge edge) =>
        ArrangementFor(edge) is DockChromeArrangement.Horizontal
            ? 230.0
            : double.NaN;

    public static bool RightAlignChrome(DockEdge edge) => edge == DockEdge.Right;

    public static bool BottomAlignsBlock(DockEdge edge) => edge == DockEdge.Bottom;

    /// <summary>
    /// Strip height at the fixed 230 block width, plus the 60 reserved for the name.
    /// </summary>
    public static double HorizontalStripHeight() =>
        DockStripLayout.HeightForWidth(230.0) + NameReserve;
    /// <summary>
    /// Measures the strip at a fixed width of 264, then adds the capsule gap and capsule height
    /// below it.
    /// </summary>
    public static double DeepestStripInk(double capsuleGap, double capsuleHeight) =>
        DockStripLayout.HeightForWidth(264.0) + capsuleGap + capsuleHeight;
}

/// <summary>How the dock's chrome is laid out along its edge.</summary>
public enum DockChromeArrangement { Horizontal, Vertical }

/// <summary>A round control in the dock's chrome. <see cref="DockChromeLayout.ControlOrder"/> lists none.</summary>
public enum DockChromeControl { }
