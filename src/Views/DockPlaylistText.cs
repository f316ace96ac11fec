namespace DORDEDOR.Views;

/// <summary>The words on a playlist card.</summary>
public static class DockPlaylistText
{
    /// <summary>The meta line above the title: item count, rotation and the playback options.</summary>
    public static string Meta(int itemCount, int frequencyMinutes, bool shuffle, bool crossfade)
    {
        var parts = new List<string>
        {
            "PLAYLIST",
            itemCount == 1 ? "1 WALLPAPER" : $"{itemCount} WALLPAPERS",
            $"EVERY {frequencyMinutes} MIN",
        };
        if (shuffle) parts.Add("SHUFFLE");
        if (crossfade) parts.Add("CROSSFADE");
        return string.Join(" · ", parts);
    }

    /// <summary>The play chip: it stops the playlist while it plays.</summary>
    public static string PlayLabel(bool playing) => playing ? "STOP PLAYLIST" : "PLAY PLAYLIST";

    /// <summary>The caption under the play chip while its loops download.</summary>
    public static string Downloading(int done, int total) => $"Downloading {done} of {total}…";
}
