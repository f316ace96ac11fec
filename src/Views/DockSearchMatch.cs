using DORDEDOR.Models;

namespace DORDEDOR.Views;

/// <summary>The dock's search: a case-insensitive part of a title, tag or name. A blank query matches everything.</summary>
public static class DockSearchMatch
{
    public static bool MatchesLoop(Loop loop, string query) =>
        Matches(query, loop.Name) || loop.Tags.Any(tag => Matches(query, tag));

    public static bool MatchesEdit(LoopEdit edit, string query) => Matches(query, edit.Name);

    public static bool MatchesImport(UserVideo video, string query) => Matches(query, video.FileName);

    public static bool MatchesPlaylist(Playlist playlist, string query) => Matches(query, playlist.Name);

    private static bool Matches(string query, string text) =>
        string.IsNullOrWhiteSpace(query) || text.Contains(query.Trim(), StringComparison.OrdinalIgnoreCase);
}
