namespace DORDEDOR.Services;

/// <summary>
/// Ordered benefit copy for the paywall value rail, kept pure and Xaml-free so
/// it is testable. Every entry is bullet-prefixed at the view.
/// </summary>
public static class PaywallBenefits
{
    /// <summary>
    /// Order here is display order on the paywall.
    /// </summary>
    public static readonly IReadOnlyList<string> All = new string[]
    {
        "160+ wallpapers, all seasons",
        "Playlists: rotate your favorites on a schedule",
        "Playback Speed: re-time any wallpaper",
    };
}
