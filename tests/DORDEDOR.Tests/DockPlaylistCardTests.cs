/*
 * Tests the pure helpers behind the dock's playlist card: turning item refs into chips, finding
 * the chip that is playing, listing the playlists and displays an item can be added to or shown
 * on, choosing which catalog loops to prefetch, and the card's text. Each helper takes plain lists
 * and lookup delegates, so the tests pass lambdas in place of the catalog, the imports and the
 * display state.
 */
using DORDEDOR.Models;
using DORDEDOR.Views;

namespace DORDEDOR.Tests;

public class DockPlaylistCardTests
{
    static PlaylistItemRef Loop(string id) => new(PlaylistItemRef.KindLoop, id);
    static PlaylistItemRef Import(string id) => new(PlaylistItemRef.KindUserVideo, id);
    static PlaylistItemRef Edit(string id) => new(PlaylistItemRef.KindEdit, id);

    [Fact]
    public void Every_item_gets_a_chip_in_order_and_lost_ones_are_marked_missing()
    {
        // Only the Loop and Import lookups are set, so edit items have no source; the loop lookup
        // returns null for any id but aurora.
        var sources = new DockPlaylistSources
        {
            Loop = id => id == "aurora" ? new DockPlaylistItemInfo("Aurora", "https://img/aurora.jpg") : null,
            Import = id => new DockPlaylistItemInfo("beach.mp4", null, "/thumbs/beach.jpg"),
        };
        // The edit ref and the unknown widget kind have no lookup that resolves them, so both of
        // their chips must come out missing, while the repeated aurora ref keeps a chip of its
        // own.
        var items = new[] { Loop("aurora"), Edit("deleted"), Import("beach"), Loop("aurora"), new("widget", "w") };

        var chips = DockPlaylistItems.Chips(items, sources);

        // Chips keep one entry per item in input order, duplicates included.
        Assert.Equal(items, chips.Select(c => c.Item));
        Assert.Equal(new[] { false, true, false, false, true }, chips.Select(c => c.Missing));
        Assert.Equal("Aurora", chips[3].Title);
        // The import's thumbnail comes from the third DockPlaylistItemInfo argument, a local path,
        // rather than from the second.
        Assert.Equal("/thumbs/beach.jpg", chips[2].ThumbnailPath);
    }

    [Fact]
    public void The_rotating_chip_is_the_playing_item_and_none_when_it_left_the_list()
    {
        var items = new[] { Loop("a"), Import("b"), Loop("c") };
        Assert.Equal(1, DockPlaylistItems.RotatingIndex(items, Import("b")));
        // Matching needs both kind and id: a loop ref with the import's id b finds nothing.
        Assert.Null(DockPlaylistItems.RotatingIndex(items, Loop("b")));
        Assert.Null(DockPlaylistItems.RotatingIndex(items, null));
    }

    [Fact]
    public void Playlist_rows_tick_the_playlists_holding_the_item_and_end_with_new_playlist()
    {
        var holding = new Playlist { Name = "Calm", Items = { Loop("a") } };
        var other = new Playlist { Name = "Loud", Items = { Import("a") } };

        // A playlist counts as holding the item only when kind and id both match; Loud holds an
        // import with id a, not the loop a.
        var rows = DockPlaylistRows.Build(new[] { holding, other }, Loop("a"));

        // After one row per playlist in input order comes a trailing row with an empty id, which
        // is never ticked.
        Assert.Equal(new[] { (holding.Id, true), (other.Id, false), ("", false) }, rows.Select(r => (r.PlaylistId, r.Contains)));
        Assert.Equal("New playlist", rows[^1].Name);
    }

    [Theory]
    [InlineData("aurora", "aurora", false, false, true, false)]
    [InlineData("aurora", "other", true, true, false, true)]
    [InlineData(null, "aurora", false, true, false, false)]
    public void The_everywhere_row_comes_first_and_needs_every_display(
        string? onSecond, string onFirst, bool secondFrozen, bool firstFrozen, bool everywhereShowing, bool everywhereFrozen)
    {
        var displays = new[] { new DockDisplayInfo("D1", "Left"), new DockDisplayInfo("D2", "Right") };
        var loops = new Dictionary<string, string?> { ["D1"] = onFirst, ["D2"] = onSecond };
        var frozen = new Dictionary<string, bool> { ["D1"] = firstFrozen, ["D2"] = secondFrozen };

        // The two lookups read each display's loop id and frozen flag from the dictionaries by
        // device id.
        var rows = DockDisplayRows.Build(displays, "aurora", id => loops[id], id => frozen[id]);

        // The everywhere row has an empty device id and comes before the per-display rows, which
        // keep input order.
        Assert.Equal(new[] { "", "D1", "D2" }, rows.Select(r => r.DeviceId));
        // Per the rows, the everywhere row shows only when every display shows aurora, and it is
        // frozen only when every display is frozen; a null loop on one display clears showing.
        Assert.Equal((everywhereShowing, everywhereFrozen), (rows[0].Showing, rows[0].Frozen));
        Assert.Equal((onFirst == "aurora", firstFrozen), (rows[1].Showing, rows[1].Frozen));
        Assert.Equal("Right", rows[2].Label);
    }

    [Fact]
    public void Prefetch_fetches_each_uncached_catalog_loop_once_in_order()
    {
        // Edits and imports are skipped, gone fails the catalog check, cached is already cached,
        // and the second c is a duplicate, which leaves c then a.
        var items = new[] { Loop("c"), Loop("a"), Edit("a"), Import("b"), Loop("gone"), Loop("c"), Loop("cached") };

        // The second delegate says which ids are in the catalog and the third which are already
        // cached.
        var pending = DockPlaylistPrefetch.Pending(items, id => id != "gone", id => id == "cached");

        Assert.Equal(new[] { "c", "a" }, pending);
        // The fraction is done over total, and a zero total gives 0 instead of dividing by zero.
        Assert.Equal(0.5, DockPlaylistPrefetch.Fraction(1, 2));
        Assert.Equal(0, DockPlaylistPrefetch.Fraction(0, 0));
    }

    /// <summary>
    /// One item reads WALLPAPER and more read WALLPAPERS; shuffle and crossfade are appended only
    /// when set.
    /// </summary>
    [Theory]
    [InlineData(1, 5, false, false, "PLAYLIST · 1 WALLPAPER · EVERY 5 MIN")]
    [InlineData(4, 60, true, true, "PLAYLIST · 4 WALLPAPERS · EVERY 60 MIN · SHUFFLE · CROSSFADE")]
    public void The_meta_line_counts_items_and_names_the_options(int count, int minutes, bool shuffle, bool crossfade, string expected)
        => Assert.Equal(expected, DockPlaylistText.Meta(count, minutes, shuffle, crossfade));

    [Fact]
    public void The_preview_badge_names_the_displays_showing_the_loop_and_none_hides_it()
    {
        // No displays gives no badge text at all, not an empty ON line.
        Assert.Null(DockPreviewText.OnDesktop(Array.Empty<string>()));
        Assert.Equal("ON LEFT · RIGHT", DockPreviewText.OnDesktop(new[] { "Left", "Right" }));
    }
}
