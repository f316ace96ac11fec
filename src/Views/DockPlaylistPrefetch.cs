using DORDEDOR.Models;

namespace DORDEDOR.Views;

/// <summary>What a playlist must download before it plays.</summary>
public static class DockPlaylistPrefetch
{
    /// <summary>
    /// The catalog loops among the items that are not cached yet, each once, in item order. Imports
    /// and edits are local files, and a loop the catalog no longer holds cannot be fetched.
    /// </summary>
    public static IReadOnlyList<string> Pending(
        IReadOnlyList<PlaylistItemRef> items, Func<string, bool> isCatalogLoop, Func<string, bool> isCached) =>
        items.Where(item => item.Kind == PlaylistItemRef.KindLoop)
            .Select(item => item.Id)
            .Distinct()
            .Where(id => isCatalogLoop(id) && !isCached(id))
            .ToList();

    /// <summary>The progress bar's 0..1 value; 0 when there is nothing to download.</summary>
    public static double Fraction(int done, int total) => total <= 0 ? 0 : (double)done / total;
}
