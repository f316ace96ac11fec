using System.Threading.Tasks;

namespace DORDEDOR.Cache;

/// <summary>
/// Resolves the hero background still for a loop. Cache-first via HeroImageCache.
/// </summary>
public static class HeroStillCache
{
    #region PUBLIC API

    /// <summary>The hero still URL, falling back to the server thumbnail for loops that have
    /// no hero still.</summary>
    public static string? ResolveUrl(DORDEDOR.Models.Loop loop) => loop.HeroStillUrl ?? loop.ThumbnailUrl;

    /// <summary>Returns a local .jpg path that exists at the moment of return, or null on error.</summary>
    public static async Task<string?> GetOrFetchAsync(DORDEDOR.Models.Loop loop)
    {
        var url = ResolveUrl(loop);
        // When both URL fields are null or blank, this returns null without a fetch. Otherwise the
        // image is fetched and written if not already on disk.
        if (string.IsNullOrWhiteSpace(url)) return null;
        return await HeroImageCache.GetCachedPathAsync(url);
    }

    #endregion
}
