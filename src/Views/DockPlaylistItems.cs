using DORDEDOR.Models;

namespace DORDEDOR.Views;

/// <summary>A playlist's items as the card's chips.</summary>
public static class DockPlaylistItems
{
    // The title a chip shows for an item its source no longer holds.
    private const string MissingTitle = "Unavailable";

    /// <summary>
    /// One chip per item, in item order, so a chip's index is its item's index. An item that its
    /// source cannot resolve (deleted, or of an unknown kind) stays, marked missing.
    /// </summary>
    public static IReadOnlyList<DockPlaylistChip> Chips(IReadOnlyList<PlaylistItemRef> items, DockPlaylistSources sources) =>
        items.Select(item =>
        {
            var info = item.Kind switch
            {
                PlaylistItemRef.KindLoop => sources.Loop(item.Id),
                PlaylistItemRef.KindUserVideo => sources.Import(item.Id),
                PlaylistItemRef.KindEdit => sources.Edit(item.Id),
                _ => null,
            };
            return info is null
                ? new DockPlaylistChip(item, MissingTitle, null, null, Missing: true)
                : new DockPlaylistChip(item, info.Title, info.ThumbnailUrl, info.ThumbnailPath, Missing: false);
        }).ToList();

    /// <summary>The index of the item now playing; null when nothing plays or it is not in the list.</summary>
    public static int? RotatingIndex(IReadOnlyList<PlaylistItemRef> items, PlaylistItemRef? nowPlaying)
    {
        for (var i = 0; nowPlaying is not null && i < items.Count; i++)
            if (items[i] == nowPlaying) return i;
        return null;
    }
}
