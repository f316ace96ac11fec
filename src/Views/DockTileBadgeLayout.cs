namespace DORDEDOR.Views;

/// <summary>Where a tile's live dot sits, in the tile's own unscaled coordinates.</summary>
public readonly record struct DockLiveDotPlacement
{
    /// <summary>Undoes the tile's scale so the dot keeps its size.</summary>
    public double InverseScale { get; init; }

    public double LocalX { get; init; }

    public double LocalY { get; init; }
}

/// <summary>The rules for a tile's badges.</summary>
public static class DockTileBadgeLayout
{
    /// <summary>The live dot's size on screen.</summary>
    private const double LiveDotSize = 5;

    /// <summary>The live dot's distance on screen from the tile's side.</summary>
    private const double LiveDotInset = 6;

    /// <summary>A locked tile never advertises FREE.</summary>
    public static bool ShowsFreeBadge(bool showFreeBadge, bool locked) => showFreeBadge && !locked;

    /// <summary>
    /// The live dot sits centred on the tile's side that faces the screen edge, at a fixed inset on
    /// screen whatever the tile's scale.
    /// </summary>
    public static DockLiveDotPlacement LiveDot(DockEdge edge, double scale, double baseWidth, double baseHeight)
    {
        var inset = LiveDotInset / scale;
        var size = LiveDotSize / scale;
        var (x, y) = edge switch
        {
            DockEdge.Left => (inset, (baseHeight - size) / 2),
            DockEdge.Right => (baseWidth - inset - size, (baseHeight - size) / 2),
            DockEdge.Top => ((baseWidth - size) / 2, inset),
            _ => ((baseWidth - size) / 2, baseHeight - inset - size),
        };
        return new DockLiveDotPlacement { InverseScale = 1 / scale, LocalX = x, LocalY = y };
    }
}
