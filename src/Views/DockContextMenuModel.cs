using DORDEDOR.Models;

namespace DORDEDOR.Views;

/// <summary>The rows of the browse sheet: the library shelves and the catalog's collections.</summary>
public static class DockContextMenuModel
{
    private static readonly IReadOnlyList<DockContextMenuRow> Library = new[]
    {
        Row(DockShelfId.All, "All"),
        Row(DockShelfId.Free, "Free"),
        Row(DockShelfId.Favorites, "Favorites"),
        Row(DockShelfId.Downloaded, "Downloaded"),
        Row(DockShelfId.Imports, "Imports"),
        Row(DockShelfId.Adjusted, "Adjusted"),
        Row(DockShelfId.Playlists, "Playlists"),
    };

    /// <summary>The library column, in shelf order.</summary>
    public static IReadOnlyList<DockContextMenuRow> LibraryRows() => Library;

    /// <summary>The collections column: the paid collections in catalog order.</summary>
    public static IReadOnlyList<DockContextMenuRow> CollectionRows(IReadOnlyList<Loop> loops) =>
        DockShelfResolver.PaidCollections(loops)
            .Select(name => new DockContextMenuRow(DockShelfSelection.ForCollection(name), name, IsCollection: true))
            .ToList();

    /// <summary>Whether the row picks the shown shelf; a collection row only its own collection.</summary>
    public static bool IsActive(DockContextMenuRow row, DockShelfSelection selection) => row.Selection == selection;

    private static DockContextMenuRow Row(DockShelfId id, string label) => new(new DockShelfSelection(id), label, IsCollection: false);
}
