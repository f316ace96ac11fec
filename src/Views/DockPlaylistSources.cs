using DORDEDOR.Models;

namespace DORDEDOR.Views;

/// <summary>How one playlist item presents: title plus its thumbnail URL and local thumbnail path.</summary>
public sealed record DockPlaylistItemInfo(string Title, string? ThumbnailUrl = null, string? ThumbnailPath = null);

/// <summary>One carousel chip's per-render data: identity, display text, resolved art, and whether the item is missing.</summary>
public readonly record struct DockPlaylistChip(PlaylistItemRef Item, string Title, string? ThumbnailUrl, string? ThumbnailPath, bool Missing);

/// <summary>Resolvers injected by the host window; each returns null when it can't serve the ref.</summary>
public sealed class DockPlaylistSources
{
    /// <summary>
    /// Each resolver defaults to returning null, so a host only needs to set the sources it serves.
    /// </summary>
    public Func<string, DockPlaylistItemInfo?> Loop { get; init; } = _ => null;
    public Func<string, DockPlaylistItemInfo?> Import { get; init; } = _ => null;
    public Func<string, DockPlaylistItemInfo?> Edit { get; init; } = _ => null;
}
