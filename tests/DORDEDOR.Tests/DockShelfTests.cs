/*
 * Tests DockShelfResolver, which picks what a dock shelf shows from one DockShelfSources snapshot,
 * a shelf selection and a search query, and the search match for loops. Loop shelves sort by
 * SortOrder, while pins and Favorites keep source array order. Library shelves hold only imports,
 * edits or playlists, each filtered by the query.
 */
using DORDEDOR.Models;
using DORDEDOR.Views;

namespace DORDEDOR.Tests;

public class DockShelfTests
{
    /// <summary>
    /// Each loop is titled Loop plus its id, so every loop matches the query loop.
    /// </summary>
    private static Loop L(string id, bool free, int order, string season = "", params string[] tags) =>
        new(id, "Loop " + id, "", free, tags, order, Season: season);

    // Source order differs from SortOrder on purpose: pins and Favorites keep source order.
    private static readonly Loop[] Loops =
        { L("a", false, 3, "Winter", "Snow"), L("b", true, 2), L("c", true, 1, "Winter"), L("d", true, 4), L("e", true, 0) };

    /// <summary>
    /// Loops a and b are cached, only free loops count as unlocked, and there is exactly one
    /// import, one edit and one playlist for the library searches to find.
    /// </summary>
    private static DockShelfSources Sources(bool fullAccess = false) => new()
    {
        Loops = Loops,
        HasFullAccess = fullAccess,
        FavoriteIds = new HashSet<string> { "d", "a" },
        IsCached = id => id is "a" or "b",
        IsUnlocked = loop => loop.Free,
        Imports = new[] { new UserVideo("v", "Beach.mp4", "/v/Beach.mp4", null, DateTime.UnixEpoch) },
        Edits = new[] { new LoopEdit("x", "a", 1.5, "original", 0, "Warm snow", 0) },
        Playlists = new[] { new Playlist { Name = "Evening mix" } },
    };

    private static string Ids(IEnumerable<Loop> loops) => string.Join(",", loops.Select(loop => loop.Id));

    [Fact]
    public void All_pins_three_free_loops_for_a_limited_account_and_appends_the_imports()
    {
        // A limited account on the default shelf pins the first three free loops in source order,
        // b,c,d, while the main list sorts all five by SortOrder, from e at 0 up to d at 4.
        var shelf = DockShelfResolver.Resolve(DockShelfSelection.Default, Sources(), "");
        Assert.Equal("b,c,d", Ids(shelf.Pinned));
        Assert.Equal("e,c,b,a,d", Ids(shelf.Loops));
        Assert.Equal("v", Assert.Single(shelf.Imports).Id);
    }

    [Theory]
    [InlineData(true, "", 0)]
    [InlineData(false, "loop", 0)]
    public void Pins_are_dropped_for_full_access_and_for_any_search(bool fullAccess, string query, int pinned) =>
        Assert.Equal(pinned, DockShelfResolver.Resolve(DockShelfSelection.Default, Sources(fullAccess), query).Pinned.Count);

    /// <summary>
    /// Free drops a, the only paid loop. Downloaded gives only b although a is cached too. Winter
    /// holds c and a sorted by order, and sNOW finds a through its Snow tag.
    /// </summary>
    [Theory]
    [InlineData(DockShelfId.Free, null, "", "e,c,b,d")]
    [InlineData(DockShelfId.Favorites, null, "", "a,d")]
    [InlineData(DockShelfId.Downloaded, null, "", "b")]
    [InlineData(DockShelfId.Collection, "Winter", "", "c,a")]
    [InlineData(DockShelfId.All, null, "sNOW", "a")]
    public void Loop_shelves_pick_order_and_search_their_loops(DockShelfId id, string? collection, string query, string expected) =>
        Assert.Equal(expected, Ids(DockShelfResolver.Resolve(new DockShelfSelection(id, collection), Sources(), query).Loops));

    [Theory]
    [InlineData(DockShelfId.Imports, "beach")]
    [InlineData(DockShelfId.Adjusted, "WARM")]
    [InlineData(DockShelfId.Playlists, "mix")]
    public void Library_shelves_hold_only_their_own_list_filtered_by_the_search(DockShelfId id, string query)
    {
        // Each query matches exactly one entry: the import's file name, the edit's name or the
        // playlist's name.
        var selection = new DockShelfSelection(id);
        Assert.Equal(1, DockShelfResolver.Resolve(selection, Sources(), query).Count);
        Assert.Equal(0, DockShelfResolver.Resolve(selection, Sources(), "nothing like it").Count);
    }

    /// <summary>
    /// Loops[0] is a, titled Loop a and tagged Snow: the query is trimmed and matched in any case,
    /// now matches inside Snow, and an empty query matches.
    /// </summary>
    [Theory]
    [InlineData("", true)]
    [InlineData(" LOOP A ", true)]
    [InlineData("now", true)]
    [InlineData("rain", false)]
    public void A_loop_matches_on_part_of_its_name_or_a_tag_in_any_case(string query, bool matches) =>
        Assert.Equal(matches, DockSearchMatch.MatchesLoop(Loops[0], query));
}
