using DORDEDOR.Models;

namespace DORDEDOR.Views;

/// <summary>The playlist popover's rows for one item.</summary>
public static class DockPlaylistRows
{
    /// <summary>One row per playlist in library order, ticked when it holds the item, then "New playlist".</summary>
    public static IReadOnlyList<DockPlaylistRow> Build(IReadOnlyList<Playlist> playlists, PlaylistItemRef item)
    {
        var rows = playlists.Select(p => new DockPlaylistRow(p.Id, p.Name, p.Items.Contains(item))).ToList();
        rows.Add(new DockPlaylistRow("", "New playlist", false));
        return rows;
    }
}
