namespace DORDEDOR.Views;

/// <summary>What a shelf shows. The same selection drives the masthead, the search and
/// the content, so the three always agree.</summary>
public readonly record struct DockShelfSelection(
    DockShelfId Id,
    string? Collection = null)
{
    /// <summary>The shelf shown at first: ALL.</summary>
    public static readonly DockShelfSelection Default = new(DockShelfId.All);

    /// <summary>
    /// Only a Collection selection carries a name; Resolve compares it ordinally against
    /// CollectionOf, so case and spelling must match the Season exactly.
    /// </summary>
    public static DockShelfSelection ForCollection(string collection) =>
        new(DockShelfId.Collection, collection);

    /// <summary>The label shown on the dock's cap.</summary>
    public string Label => Id switch
    {
        DockShelfId.All => "ALL",
        DockShelfId.Free => "FREE",
        DockShelfId.Favorites => "FAVORITES",
        DockShelfId.Downloaded => "DOWNLOADED",
        DockShelfId.Imports => "IMPORTS",
        DockShelfId.Adjusted => "ADJUSTED",
        DockShelfId.Playlists => "PLAYLISTS",
        _ => (Collection ?? string.Empty).ToUpperInvariant()
    };

    /// <summary>Which kind of cards the shelf shows.</summary>
    public DockShelfKind Kind => Id == DockShelfId.Playlists ? DockShelfKind.Playlists : DockShelfKind.Browse;
}

/// <summary>The dock's shelves.</summary>
public enum DockShelfId { All, Free, Favorites, Downloaded, Imports, Adjusted, Playlists, Collection }

/// <summary>Whether a shelf lists loops or playlists.</summary>
public enum DockShelfKind { Browse, Playlists }
