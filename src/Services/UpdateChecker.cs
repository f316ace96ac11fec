using System.Text.Json;

namespace DORDEDOR.Services;

/// <summary>
/// Checks the update feed for a newer version of the app. This part reads and compares the feed;
/// UpdateChecker.Dialogs.cs tells the user.
/// </summary>
public sealed partial class UpdateChecker
{
    /// <summary>The one checker, shared by the launch check, the daily timer and the tray.</summary>
    public static UpdateChecker Shared { get; } = new();

    private const string FeedUrl = "https://updates.example/dordedor/latest.json";
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>
    /// The feed's release (<c>{version, notes, url}</c>) when its version is newer than
    /// <paramref name="current"/>, else null. Network and feed errors are thrown.
    /// </summary>
    internal static async Task<(string Version, string Notes, string Url)?> FetchNewerAsync(Version current)
    {
        using var feed = JsonDocument.Parse(await Http.GetStringAsync(BackendUrl.Resolve(FeedUrl)));
        var root = feed.RootElement;
        var version = root.GetProperty("version").GetString() ?? "";
        // An unreadable version is never offered as an update.
        if (!Version.TryParse(version, out var offered) || offered <= current)
            return null;
        var notes = root.TryGetProperty("notes", out var n) ? n.GetString() ?? "" : "";
        return (version, notes, root.GetProperty("url").GetString() ?? "");
    }
}
