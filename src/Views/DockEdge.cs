namespace DORDEDOR.Views;

/// <summary>
/// Which screen edge the dock is anchored to (menu → Dock Edge). Only the window
/// bounds and inset change between edges.
/// </summary>
public enum DockEdge { Left, Right, Top, Bottom }
