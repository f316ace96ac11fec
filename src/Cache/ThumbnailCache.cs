using System.Windows.Media.Imaging;

namespace DORDEDOR.Cache;

/// <summary>Dock tile thumbnails, kept in the shared image cache.</summary>
public static class ThumbnailCache
{
    /// <summary>The width the strip decodes local thumbnails at, so both kinds look alike.</summary>
    private const int DecodePixelWidth = 528;

    /// <summary>The decoded thumbnail, or null when it can't be had.</summary>
    public static Task<BitmapImage?> GetAsync(string url) => HeroImageCache.GetAsync(url, DecodePixelWidth);
}
