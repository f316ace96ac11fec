namespace DORDEDOR.Views
{
    /// <summary>Pure layout contract for the filter affordance shown when browse search is open.</summary>
    public static class DockBrowseButtonLayout
    {
        public const double Width = 230;
        public const double CornerRadius = 8;
        /// <summary>Label text inset from each side of the button.</summary>
        public const double LabelInset = 14;
        public const string EyebrowText = "FILTER";
        public const double EyebrowFontSize = 9;
        public const double EyebrowTracking = 1.6;
        public const double EyebrowGap = 5;
        public const double LabelTracking = 2;
        public const double MaxLabelFontSize = 15;
        /// <summary>
        /// The label size steps down by LabelFontStep between these bounds until it fits
        /// LabelWidth.
        /// </summary>
        public const double MinLabelFontSize = 9;
        public const double LabelFontStep = 0.5;

        /// <summary>
        /// With width 230 and an inset of 14 on each side, the label has 202 px.
        /// </summary>
        public static double LabelWidth => Width - 2 * LabelInset;
        /// <summary>
        /// The height comes from the strip layout's width-to-height rule, so it follows any change
        /// there.
        /// </summary>
        public static double Height => DockStripLayout.HeightForWidth(Width);
    }
}
