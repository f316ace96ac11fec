/*
 * Holds the Browse surface's fixed measurements: frame size, padding, column gap and search-box
 * geometry, with one height taken from DockPreviewLayout.
 */
namespace DORDEDOR.Views
{
    /// <summary>Centralized measurements for the Browse surface.</summary>
    public static class DockBrowseLayout
    {
        public const double FrameWidth = 880;
        public const double FrameHeight = 495;
        public const double Padding = 28;
        public const double ColumnGap = 28;
        public const double SearchHeight = 36;
        public const double SearchCloseGap = 12;
        /// <summary>
        /// This is a property, not a const, so DockPreviewLayout is called again on each read.
        /// </summary>
        public static double CompositionHeight => DockPreviewLayout.CompositionHeight(44);

        public static double SearchRightInset => 21;
    }
}
