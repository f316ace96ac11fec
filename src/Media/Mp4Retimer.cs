using System.Globalization;

namespace DORDEDOR.Media;

/// <summary>Changes a video's speed by rewriting its timestamps; the frames are copied, not encoded again.</summary>
public static class Mp4Retimer
{
    /// <summary>
    /// Writes <paramref name="src"/> at <paramref name="speed"/> times its speed to
    /// <paramref name="dst"/> as MP4, without audio. Blocks until ffmpeg ends; throws when it fails
    /// or no verified ffmpeg is bundled.
    /// </summary>
    public static void Retime(string src, string dst, double speed)
    {
        var scale = (1.0 / speed).ToString("0.######", CultureInfo.InvariantCulture);
        // The destination is a temp name without .mp4, so the format is named.
        LookRenderer.RunFfmpegAsync(["-nostdin", "-y", "-itsscale", scale, "-i", src, "-c", "copy", "-an", "-f", "mp4", dst], null)
            .GetAwaiter().GetResult();
    }
}
