using System;

namespace DORDEDOR.Views;

/// Pure geometry for the Adjust panel, kept free of WPF types so it can be
/// exercised directly.
public static class DockAdjustLayout
{
    // Swatches.
    public const double SwatchWidth = 96;
    public const double SwatchHeight = 54;
    public const double SwatchSpacing = 10;
    public const double SwatchPitch = SwatchWidth + SwatchSpacing;
    public const double SwatchRadius = 8;
    public const double SelectedRingThickness = 2;
    // The extra gap that sets the first swatch apart from the rest.
    public const double SeparatorExtra = 11;
    public const double SeparatorThickness = 1;

    // The panel that carries the swatch row.
    public const double PanelHeight = 82;
    public const double PanelPaddingV = 14;
    public const double PanelPaddingH = 19;
    public const double PanelRadius = 14;

    // The paging chevrons.
    public const double ChevronWidth = 18;
    public const double ChevronHeight = 54;
    public const double ChevronGap = 5;

    public const double PanelWidth = 834;

    public const double ViewportWidth = 796;

    // The chips row.
    public const double ChipsRowGap = 14;
    public const double ChipsRowHeight = 37;
    public const double SpeedChipWidth = 72;
    public const double StrengthChipWidth = 72;
    public const double ChipGap = 12;
    public const double CancelWidth = 102;
    public const double SaveWidth = 83;
    public const double CancelSaveGap = 12;

    public const double SpeedChipLeft = 0;
    public const double StrengthChipLeft = SpeedChipWidth + ChipGap;
    public const double SaveLeft = 797;
    /// <summary>
    /// These give 683 for Cancel, so its right edge sits 12 short of Save at 797.
    /// </summary>
    public const double CancelLeft = SaveLeft - CancelSaveGap - CancelWidth;

    public const double SliderRowHeight = 37;
    public const double SliderRowGap = 10;

    // The naming phase replaces every row above with one field-and-buttons row.
    public const double NameRowHeight = 60;
    public const double NameRowRadius = 14;
    public const double NameLabelInset = 21;
    public const double NameButtonHeight = 44;
    public const double NameSaveWidth = 83;
    public const double NameCancelWidth = 103;
    public const double NameButtonGap = 10;
    public const double NameButtonInset = 8;

    public static double NameSaveLeft => 789;
    public static double NameCancelLeft => NameSaveLeft - NameButtonGap - NameCancelWidth;

    /// <summary>
    /// Every swatch after the first shifts right by the separator gap. For example, index 2 sits at
    /// 2 × 106 + 11 = 223.
    /// </summary>
    public static double SwatchOffset(int index) =>
        index * SwatchPitch + (index >= 1 ? SeparatorExtra : 0);

    /// The separator's x within the content, measured from the content's own origin
    /// (so it moves with a scroll offset applied by the caller).
    public static double SeparatorOffset() => SwatchPitch;

    /// Total content width for a given swatch count, including the one separator
    /// when there is more than one swatch (the separator sits after swatch[0]).
    public static double ContentExtent(int swatchCount)
    {
        if (swatchCount <= 0) return 0;
        // With three swatches this is 3 × 96 + 2 × 10 = 308, plus the 11 separator gap, giving
        // 319.
        var swatchesWidth = swatchCount * SwatchWidth + (swatchCount - 1) * SwatchSpacing;
        return swatchCount <= 1 ? swatchesWidth : swatchesWidth + SeparatorExtra;
    }

    /// <summary>
    /// The offset is zero whenever the content fits the 796-wide viewport.
    /// </summary>
    public static double MaxScrollOffset(int swatchCount) =>
        Math.Max(0, ContentExtent(swatchCount) - ViewportWidth);

    /// The swatch index at a content-relative x, or null if the point lands in the
    /// separator's band or past the content.
    public static int? SwatchAt(double contentX, int swatchCount)
    {
        if (swatchCount <= 0 || contentX < 0 || contentX >= ContentExtent(swatchCount))
            return null;

        var adjusted = contentX;
        // The separator band sits between swatch[0] and swatch[1]; anything inside
        // it belongs to neither swatch.
        if (contentX >= SwatchPitch)
        {
            adjusted = contentX - SeparatorExtra;
            if (adjusted < SwatchPitch) return null;
        }
        var index = (int)(adjusted / SwatchPitch);
        if (index >= swatchCount) return null;
        var inSwatchX = adjusted - index * SwatchPitch;
        // The 10-wide spacing after each swatch belongs to no swatch. For example, x 100 in swatch
        // 0 returns null.
        if (inSwatchX >= SwatchWidth) return null;
        return index;
    }

    /// Scroll distance for a page in the given direction (negative = left).
    public static double PageDistance(int direction) =>
        Math.Sign(direction) * 4 * SwatchPitch;

    public static double ControlAreaHeight(DockAdjustPhase phase, bool chipExpanded)
    {
        // Every phase other than browsing, including rendering, shows only the name row.
        if (phase != DockAdjustPhase.Browsing) return NameRowHeight;
        // The swatch panel plus the chips row beneath it.
        var height = PanelHeight + ChipsRowGap + ChipsRowHeight;
        return chipExpanded ? height + SliderRowGap + SliderRowHeight : height;
    }
}
