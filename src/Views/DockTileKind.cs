namespace DORDEDOR.Views;

/// <summary>What a dock tile stands for. The strip reads EmptyNote and Playlists; the dock maps the rest.</summary>
public enum DockTileKind { EmptyNote, Playlists, Loop, Import, Edit, Playlist, NewPlaylist, AddImport }
