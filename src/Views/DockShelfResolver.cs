/*
 * Works out which loops, imports, edits and playlists a dock shelf shows, using plain functions
 * over a snapshot of library data. The caller fills a DockShelfSources, then calls Resolve with a
 * selection and a search query. Resolve switches on the shelf id and filters the matching source
 * through DockSearchMatch. It copies DockShelfResult.Empty with a with-expression, so the lists it
 * does not set stay empty. Loop shelves take their base list from LoopsFor, and a loop's
 * collection comes from its Season.
 */
using DORDEDOR.Models;

namespace DORDEDOR.Views;

/// <summary>What a shelf needs to resolve: everything the library knows.</summary>
public sealed record DockShelfSources
{
    public IReadOnlyList<Loop> Loops { get; init; } = Array.Empty<Loop>();

    public IReadOnlySet<string> FavoriteIds { get; init; } = new HashSet<string>(StringComparer.Ordinal);

    /// <summary>
    /// By default nothing counts as cached, so the Downloaded shelf is empty unless the caller
    /// supplies this delegate.
    /// </summary>
    public Func<string, bool> IsCached { get; init; } = _ => false;

    public Func<Loop, bool> IsUnlocked { get; init; } = _ => true;

    public IReadOnlyList<UserVideo> Imports { get; init; } = Array.Empty<UserVideo>();

    public IReadOnlyList<LoopEdit> Edits { get; init; } = Array.Empty<LoopEdit>();

    public IReadOnlyList<Playlist> Playlists { get; init; } = Array.Empty<Playlist>();

    /// <summary>
    /// Defaults to false, so the ALL shelf pins free loops unless the caller sets this.
    /// </summary>
    public bool HasFullAccess { get; init; }
}

/// <summary>One shelf's content.</summary>
public sealed record DockShelfResult(
    IReadOnlyList<Loop> Loops,
    IReadOnlyList<UserVideo> Imports,
    IReadOnlyList<LoopEdit> Edits,
    IReadOnlyList<Playlist> Playlists)
{
    /// <summary>
    /// Pinned loops stay in Loops as well, and Count leaves Pinned out.
    /// </summary>
    public IReadOnlyList<Loop> Pinned { get; init; } = Array.Empty<Loop>();

    /// <summary>
    /// This one instance is shared, but each with-expression makes a new record, so Empty itself
    /// never changes.
    /// </summary>
    public static readonly DockShelfResult Empty = new(Array.Empty<Loop>(), Array.Empty<UserVideo>(),
        Array.Empty<LoopEdit>(), Array.Empty<Playlist>());

    public int Count => Loops.Count + Imports.Count + Edits.Count + Playlists.Count;
}

/// <summary>Resolves a shelf to its content. Pure: no services, no storage, so the
/// rules that decide what the user sees are plain and testable.</summary>
public static class DockShelfResolver
{
    /// <summary>
    /// A loop with a null or empty Season falls in this group, and so does a loop whose Season is
    /// literally "Other".
    /// </summary>
    public const string OtherCollection = "Other";

    /// <summary>Limited accounts see this many free loops pinned.</summary>
    public const int PinnedFreeCount = 3;

    /// <summary>A loop's collection. Seasons are the collections.</summary>
    public static string CollectionOf(Loop loop) =>
        string.IsNullOrEmpty(loop.Season) ? OtherCollection : loop.Season!;

    /// <summary>Paid collections in display order: first available catalog position, name.</summary>
    public static IReadOnlyList<string> PaidCollections(IReadOnlyList<Loop> loops) =>
        loops.GroupBy(CollectionOf)
            .Where(group => group.Any(loop => !loop.Free))
            .OrderBy(group => group.Min(loop => loop.SortOrder))
            .ThenBy(group => group.Key, StringComparer.Ordinal)
            .Select(group => group.Key)
            .ToList();

    /// <summary>
    /// The Imports, Adjusted and Playlists shelves each fill one list. Every other id takes the
    /// loop branch, which adds imports only on ALL.
    /// </summary>
    public static DockShelfResult Resolve(DockShelfSelection selection, DockShelfSources sources, string query) => selection.Id switch
    {
        DockShelfId.Imports => DockShelfResult.Empty with
        {
            Imports = sources.Imports.Where(video => DockSearchMatch.MatchesImport(video, query)).ToList()
        },
        DockShelfId.Adjusted => DockShelfResult.Empty with
        {
            Edits = sources.Edits.Where(edit => DockSearchMatch.MatchesEdit(edit, query)).ToList()
        },
        DockShelfId.Playlists => DockShelfResult.Empty with
        {
            Playlists = sources.Playlists.Where(playlist => DockSearchMatch.MatchesPlaylist(playlist, query)).ToList()
        },
        _ => DockShelfResult.Empty with
        {
            Loops = LoopsFor(selection, sources).Where(loop => DockSearchMatch.MatchesLoop(loop, query)).ToList(),
            Pinned = PinnedFree(selection, sources, query),
            Imports = selection.Id == DockShelfId.All
                ? sources.Imports.Where(video => DockSearchMatch.MatchesImport(video, query)).ToList()
                : new List<UserVideo>()
        }
    };

    /// <summary>The three pinned free entries on ALL for a limited account.</summary>
    public static IReadOnlyList<Loop> PinnedFree(DockShelfSelection selection, DockShelfSources sources, string query)
    {
        // Pins only on ALL, for an account without full access, with a blank query. A query of
        // only whitespace still counts as blank here.
        if (selection.Id != DockShelfId.All || sources.HasFullAccess || !string.IsNullOrWhiteSpace(query))
            return Array.Empty<Loop>();
        // Takes the first three free loops in source order, not by SortOrder. With five free
        // loops, the earliest three in the list are pinned.
        return sources.Loops.Where(loop => loop.Free).Take(PinnedFreeCount).ToList();
    }

    /// <summary>
    /// Favorites keeps source order, and the other loop shelves sort by SortOrder.
    /// </summary>
    private static IEnumerable<Loop> LoopsFor(DockShelfSelection selection, DockShelfSources sources) => selection.Id switch
    {
        DockShelfId.Free => sources.Loops.Where(loop => loop.Free).OrderBy(loop => loop.SortOrder),
        DockShelfId.Favorites => sources.Loops.Where(loop => sources.FavoriteIds.Contains(loop.Id)),
        DockShelfId.Downloaded => sources.Loops
            .Where(loop => sources.IsCached(loop.Id) && sources.IsUnlocked(loop))
            .OrderBy(loop => loop.SortOrder),
        DockShelfId.Collection => FreeFirst(sources.Loops)
            .Where(loop => string.Equals(CollectionOf(loop), selection.Collection, StringComparison.Ordinal)),
        _ => sources.Loops.OrderBy(loop => loop.SortOrder)
    };

    /// <summary>
    /// Free loops get key 0 and paid loops get key 1, so a free loop with SortOrder 9 comes before
    /// a paid loop with SortOrder 1.
    /// </summary>
    private static IEnumerable<Loop> FreeFirst(IReadOnlyList<Loop> loops) =>
        loops.OrderBy(loop => !loop.Free ? 1 : 0).ThenBy(loop => loop.SortOrder);
}
