using System.Windows.Media.Imaging;

namespace DORDEDOR.Views;

/// <summary>
/// One tile of the dock's strip. The strip keeps the item by reference: it stores the loaded
/// thumbnail on it, and the host changes the pick and live-dot state in place before
/// <see cref="DockTileStrip.RefreshBadges"/>.
/// </summary>
public sealed class DockTileItem
{
    /// <summary>What the tile stands for.</summary>
    public DockTileKind Kind { get; init; }

    /// <summary>The host's object behind the tile (a loop, import, edit or playlist), or null.</summary>
    public object? Payload { get; init; }

    /// <summary>The name shown in the tile's capsule, or the note's text.</summary>
    public string Title { get; init; } = string.Empty;

    /// <summary>The label of a head tile without a thumbnail; Title when null.</summary>
    public string? HeadLabel { get; init; }

    /// <summary>A head tile carries its own name capsule and a glyph while it has no thumbnail.</summary>
    public bool IsHeadTile { get; init; }

    /// <summary>A local image, preferred over <see cref="ThumbnailUrl"/>.</summary>
    public string? ThumbnailPath { get; init; }

    /// <summary>A remote image, fetched through the thumbnail cache.</summary>
    public string? ThumbnailUrl { get; init; }

    /// <summary>The loaded thumbnail, kept so a re-realised tile does not load it again.</summary>
    public BitmapImage? Thumbnail { get; set; }

    /// <summary>How many covers the tile stacks: above one shows the stack bars, above zero the play glyph.</summary>
    public int StackDepth { get; init; }

    /// <summary>Shows the lock glyph.</summary>
    public bool Locked { get; init; }

    /// <summary>Shows the FREE badge unless the tile is locked.</summary>
    public bool ShowFreeBadge { get; init; }

    /// <summary>Shows the YOU badge of the user's own video.</summary>
    public bool IsUpload { get; init; }

    /// <summary>Shows the live dot: the tile plays on a display.</summary>
    public bool LiveOnDisplay { get; set; }

    /// <summary>The badge in pick mode.</summary>
    public DockTilePick Pick { get; set; }
}
