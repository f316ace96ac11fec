using DORDEDOR.Models;

namespace DORDEDOR.Views;

/// <summary>The landing tile cover stack: distinct playlist items in the order given, capped at the requested depth
/// (<see cref="StackDepth"/> in the dock).</summary>
public static class DockPlaylistCover
{
    public const int StackDepth = 3;

    /// <summary>
    /// Duplicates are dropped by record equality, and the first occurrence keeps its place. A max
    /// of zero returns an empty list; a negative max throws when the list capacity is set.
    /// </summary>
    public static IReadOnlyList<PlaylistItemRef> Stack(IEnumerable<PlaylistItemRef> items, int max)
    {
        HashSet<PlaylistItemRef> seen = new();
        List<PlaylistItemRef> stack = new(max);
        foreach (PlaylistItemRef item in items)
        {
            if (stack.Count >= max) break;
            if (seen.Add(item)) stack.Add(item);
        }
        return stack;
    }

    /// <summary>
    /// Items are taken across playlists in order, so the first playlist's items fill the stack
    /// first.
    /// </summary>
    public static IReadOnlyList<PlaylistItemRef> HeadTileStack(IReadOnlyList<Playlist> playlists, int max)
        => Stack(playlists.SelectMany(playlist => playlist.Items), max);
}
