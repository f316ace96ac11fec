namespace DORDEDOR.Views;

public static class DockPopoverLayout
{
    public const double FrameWidth = 240;
    public const double FrameRadius = 12;
    public const double RowHeight = 34;
    public const double VerticalPadding = 8;
    public const double HorizontalPadding = 6;
    public const double CheckmarkInset = 10;
    public const double LabelInset = 30;
    public const double AnchorGap = 8;

    /// <summary>
    /// Rows stack with no spacing, plus padding above and below; zero rows still give a 16-high
    /// frame.
    /// </summary>
    public static double FrameHeight(int rowCount)
        => rowCount * RowHeight + VerticalPadding * 2;

    /// <summary>The frame's top-left corner, so it sits above its trigger, centred on it,
    /// and stays within the host's width.</summary>
    public static System.Windows.Point Place(
        System.Windows.Point circleCentre, int rowCount, double hostWidth)
    {
        double height = FrameHeight(rowCount);
        // Centre the frame over the circle.
        double left = circleCentre.X - FrameWidth / 2;
        // Clamps into the host's width: with a 240 frame and a 1000 host, a centre at 980
        // gives left 760, not 860. A host narrower than 240 gives 0.
        left = Math.Max(0, Math.Min(left, hostWidth - FrameWidth));
        // Bottom edge sits just above the circle's top edge.
        double top = circleCentre.Y
            - 22
            - AnchorGap
            - height;
        return new System.Windows.Point(left, top);
    }
}
