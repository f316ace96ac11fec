/*
 * Exercises PlaylistLibrary's persistence to playlists.json. Edits made through the shared
 * instance must be readable by a fresh instance built with the non-public constructor, as the next
 * launch would read them. Rejected operations (a duplicate item, an unknown playlist, deleting an
 * unknown id) must leave the Changed event silent, while a real delete raises it once. All three
 * tests work on PlaylistLibrary.Shared and its one file. For that reason the event handler is
 * detached in a finally, and the corrupt-file test saves Shared again at the end to put valid data
 * back.
 */
using DORDEDOR.Models;

namespace DORDEDOR.Tests;

public class PlaylistLibraryTests
{
    private static readonly string File_ = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DORDEDOR", "playlists.json");

    // A second instance reads what the first saved, as the next launch would.
    private static PlaylistLibrary Reloaded() => (PlaylistLibrary)Activator.CreateInstance(typeof(PlaylistLibrary), nonPublic: true)!;

    [Fact]
    public void Playlists_and_their_items_survive_a_reload()
    {
        // Checks that the path resolves under the temporary root set up by TestEnvironment, so the
        // test never writes over a real user's playlists.
        Assert.StartsWith(TestEnvironment.Root, File_);
        var library = PlaylistLibrary.Shared;
        var p = library.Create("Evening");
        Assert.True(library.AddItem(p.Id, new PlaylistItemRef(PlaylistItemRef.KindLoop, "neon")));
        Assert.True(library.AddItem(p.Id, new PlaylistItemRef(PlaylistItemRef.KindEdit, "e1")));
        library.Upsert(new Playlist { Id = p.Id, Name = "Night", Items = p.Items, FrequencyMinutes = 30, Shuffle = true });

        var back = Reloaded().ById(p.Id)!;

        Assert.Equal("Night", back.Name);
        Assert.Equal((30, true), (back.FrequencyMinutes, back.Shuffle));
        Assert.Equal(p.Items, back.Items);
        // Single shows that Upsert replaced the playlist with the same Id instead of adding a
        // second one.
        Assert.Single(Reloaded().Playlists, x => x.Id == p.Id);
    }

    [Fact]
    public void Duplicates_unknown_playlists_and_unknown_deletes_change_nothing()
    {
        var library = PlaylistLibrary.Shared;
        var p = library.Create("Dupes");
        library.AddItem(p.Id, new PlaylistItemRef(PlaylistItemRef.KindUserVideo, "me.mp4"));
        var changes = 0;
        Action count = () => changes++;
        library.Changed += count;
        try
        {
            Assert.False(library.AddItem(p.Id, new PlaylistItemRef(PlaylistItemRef.KindUserVideo, "me.mp4")));
            Assert.False(library.AddItem("no-such-playlist", new PlaylistItemRef(PlaylistItemRef.KindLoop, "neon")));
            library.Delete("no-such-playlist");
            Assert.Equal(0, changes);

            library.Delete(p.Id);
            Assert.Equal(1, changes);
            Assert.Null(Reloaded().ById(p.Id));
        }
        finally { library.Changed -= count; }
    }

    [Fact]
    public void A_corrupt_file_loads_as_an_empty_library_and_is_kept_aside_before_the_next_save()
    {
        PlaylistLibrary.Shared.Save();
        File.WriteAllText(File_, "{ not a list");
        try
        {
            var reloaded = Reloaded();
            Assert.Empty(reloaded.Playlists);
            reloaded.Create("After");
            Assert.Equal("{ not a list", File.ReadAllText(File_ + ".bad"));
        }
        finally { PlaylistLibrary.Shared.Save(); }
    }
}
