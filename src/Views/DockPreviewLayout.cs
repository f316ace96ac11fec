using System.Windows;

namespace DORDEDOR.Views;

/// <summary>
/// The centre cards' geometry: an 880×495 card at (80, 80) in a host window with an 80 margin all
/// round, the control area 12 below the card.
/// </summary>
public static class DockPreviewLayout
{
    /// <summary>The card's height; it is 880 wide.</summary>
    public const double CardHeight = 495;
    private const double CardWidth = 880;
    private const double Margin = 80;
    private const double ControlGap = 12;
    // A 44-wide circle and the 8 gap after it.
    private const double CircleSlot = 44 + 8;

    // The control area of the plain action row; the host's top is fixed by it, so a taller
    // control area (adjust, playlist) grows the window downward and the card stays put.
    private const double RowControlHeight = 44;

    /// <summary>The card, its gap and the control area beneath.</summary>
    public static double CompositionHeight(double controlAreaHeight) => CardHeight + ControlGap + controlAreaHeight;

    /// <summary>The host window, centred in the work area as the browse sheet is.</summary>
    public static Rect HostBounds(Rect workArea, double controlAreaHeight)
    {
        double width = CardWidth + 2 * Margin;
        double top = workArea.Top + (workArea.Height - CompositionHeight(RowControlHeight) - 2 * Margin) / 2;
        return new Rect(workArea.Left + (workArea.Width - width) / 2, top,
            width, CompositionHeight(controlAreaHeight) + 2 * Margin);
    }

    /// <summary>A row of 44-wide circles, each with its gap, then the primary capsule.</summary>
    public static double ActionRowWidth(int circles, double primaryWidth) => circles * CircleSlot + primaryWidth;

    /// <summary>The left of a row centred under the card, relative to the card.</summary>
    public static double ActionRowLeft(double rowWidth) => (CardWidth - rowWidth) / 2;
}
