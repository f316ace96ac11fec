namespace DORDEDOR.Views;

/// <summary>
/// One row of the playlist popover: a playlist and whether it holds the item.
/// <see cref="PlaylistId"/> "" is the "New playlist" row.
/// </summary>
public sealed record DockPlaylistRow(string PlaylistId, string Name, bool Contains);
