namespace DORDEDOR.Models;

/// <summary>
/// Kind is one of the constants below; members are matched by kind and id.
/// </summary>
public sealed record PlaylistItemRef(string Kind, string Id)
{
    public const string KindLoop = "loop";
    public const string KindUserVideo = "userVideo";
    /// <summary>A saved loop edit.</summary>
    public const string KindEdit = "edit";
}

public sealed class Playlist
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public List<PlaylistItemRef> Items { get; set; } = new();        // Members by kind and id (not name)
    /// <summary>
    /// Minutes each item plays before the playlist moves on; defaults to 5.
    /// </summary>
    public int FrequencyMinutes { get; set; } = 5;                  // Time between loop switches in the playlist

    public bool Shuffle { get; set; } = false;
	public bool Crossfade { get; set; } = false;
}
