using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;

namespace DORDEDOR.Cache;

/// <summary>
/// Shared, offline-safe image cache for ui hero surfaces.
/// Caches at %APPDATA%\DORDEDOR\hero-cache\. Returns a frozen BitmapImage, or null on error.
/// </summary>
public static class HeroImageCache
{
    #region PROPERTIES

    static readonly HttpClient Http = new();
    /// <summary>
    /// Concurrent requests for the same URL share one download task.
    /// </summary>
    static readonly ConcurrentDictionary<string, Task<byte[]?>> Pending = new();
    static readonly string DiskDir;

    #endregion

    #region CONSTRUCTOR

    static HeroImageCache()
    {
        DiskDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "DORDEDOR", "hero-cache");
        Directory.CreateDirectory(DiskDir);
    }

    #endregion

    #region PUBLIC API

    /// <summary>Cache-first: returns a decoded BitmapImage, fetching (and writing to disk) on miss.</summary>
    public static async Task<BitmapImage?> GetAsync(string url, int decodePixelWidth)
    {
        var bytes = await GetBytesAsync(url);
        if (bytes is null) return null;
        try { return CreateBitmap(bytes, decodePixelWidth); }
        catch { return null; }
    }

    /// <summary>Returns the local .jpg path after the image is written to disk, or null on error.</summary>
    public static async Task<string?> GetCachedPathAsync(string url)
    {
        var bytes = await GetBytesAsync(url);
        if (bytes is null) return null;
        var path = GetDiskPath(url);
        // The file exists only if the disk write succeeded; otherwise the caller gets null even
        // though bytes were fetched.
        return File.Exists(path) ? path : null;
    }

    #endregion

    #region PRIVATE

    internal static async Task<byte[]?> GetBytesAsync(string url)
    {
        var diskPath = GetDiskPath(url);
        if (File.Exists(diskPath))
        {
            try
            {
                var bytes = await File.ReadAllBytesAsync(diskPath);
                if (HasValidImageMagicBytes(bytes)) return bytes;
                // Poisoned cache entry: non-image content (likely an XML error body). Delete it so
                // the next fetch re-downloads instead of serving the same corrupt bytes forever.
                try { File.Delete(diskPath); } catch { }
            }
            catch { }
        }
        var task = Pending.GetOrAdd(url, static u => DownloadAndCacheAsync(u));
        var result = await task;
        // Removed after completion so a failed (null) download is retried next time rather than
        // remembered. Only this task's entry goes, never a later download's.
        Pending.TryRemove(new KeyValuePair<string, Task<byte[]?>>(url, task));
        return result;
    }

    static async Task<byte[]?> DownloadAndCacheAsync(string url)
    {
        try
        {
            var bytes = await Http.GetByteArrayAsync(url);
            // Bytes are written unchecked; the magic-byte check on the next read drops non-image
            // content. A failed write still returns the bytes.
            try { await File.WriteAllBytesAsync(GetDiskPath(url), bytes); } catch { }
            return bytes;
        }
        catch { return null; }
    }

    /// <summary>True when the first bytes are a known image header (JPEG/PNG). Lets a cached
    /// non-image body (e.g. an XML error page) be dropped instead of served.</summary>
    static bool HasValidImageMagicBytes(byte[] data)
    {
        // Fewer than four bytes cannot hold either header.
        if (data.Length < 4) return false;
        if (data[0] == 0xFF && data[1] == 0xD8 && data[2] == 0xFF) return true;                 // JPEG
        if (data[0] == 0x89 && data[1] == 0x50 && data[2] == 0x4E && data[3] == 0x47) return true; // PNG
        return false;
    }

    static BitmapImage CreateBitmap(byte[] bytes, int decodePixelWidth)
    {
        var bmp = new BitmapImage();
        bmp.BeginInit();
        bmp.StreamSource = new MemoryStream(bytes);
        // OnLoad decodes the whole stream during EndInit, so the MemoryStream is not needed
        // afterwards; Freeze lets other threads use the bitmap.
        bmp.CacheOption = BitmapCacheOption.OnLoad;
        // Zero or less keeps the native width.
        if (decodePixelWidth > 0) bmp.DecodePixelWidth = decodePixelWidth;
        bmp.EndInit();
        bmp.Freeze();
        return bmp;
    }

    public static string GetDiskPath(string url)
    {
        // First 16 hex characters (64 bits) of the URL's SHA-256. PNG bytes get the .jpg extension
        // too.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(url)))[..16];
        return Path.Combine(DiskDir, hash + ".jpg");
    }

    #endregion
}
