namespace DORDEDOR.Views;

/// <summary>The two ends of a scrolling strip.</summary>
public enum DockScrollEnd { Leading, Trailing }
