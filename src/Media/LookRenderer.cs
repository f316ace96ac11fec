using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace DORDEDOR.Media;

/// <summary>
/// Renders edits and reads video facts with the bundled, verified ffmpeg. Each call throws when
/// no verified ffmpeg is bundled.
/// </summary>
public static class LookRenderer
{
    private static readonly Regex DurationPattern = new(@"Duration: (\d+):(\d\d):(\d\d(?:\.\d+)?)");
    private static readonly Regex TimePattern = new(@"time=(\d+):(\d\d):(\d\d(?:\.\d+)?)");
    // The frame size follows a space or comma on the video stream's line; a codec tag such as
    // "0x31637661" has a single digit before its x and never matches.
    private static readonly Regex SizePattern = new(@"Stream #.*Video: .*?[\s,](\d{2,5})x(\d{2,5})\b");

    /// <summary>
    /// Renders <paramref name="src"/> through the look's LUT at <paramref name="strength"/> and
    /// at <paramref name="speed"/> times its speed into <paramref name="dst"/> (MP4, no audio),
    /// reporting progress 0..1. Throws when ffmpeg fails.
    /// </summary>
    public static async Task RenderAsync(string src, string dst, Look look, double strength, double speed,
        IProgress<double>? progress)
    {
        var cube = Path.Combine(Path.GetTempPath(), $"dordedor-render-{Guid.NewGuid():N}.cube");
        try
        {
            await File.WriteAllTextAsync(cube, LookEngine.ToCubeFile(look, strength));
            var filter = $"lut3d=file={EscapeFilterPath(cube)}:interp=tetrahedral";
            if (speed != 1) filter += ",setpts=PTS/" + speed.ToString("0.######", CultureInfo.InvariantCulture);
            var duration = TimeSpan.Zero;
            // The LUT works in RGB; yuv420p keeps the output playable by hardware decoders. The
            // destination is a temp name without .mp4, so the format is named.
            await RunFfmpegAsync(["-nostdin", "-y", "-i", src, "-vf", filter, "-pix_fmt", "yuv420p", "-an", "-f", "mp4", dst],
                line =>
                {
                    // ffmpeg prints the source's length before its first progress line.
                    if (duration == TimeSpan.Zero) duration = ParseProbe(line).Duration;
                    if (ParseProgress(line, duration, speed) is { } done) progress?.Report(done);
                });
            progress?.Report(1);
        }
        finally
        {
            try { File.Delete(cube); } catch { }
        }
    }

    /// <summary>The video's frame height and length, read from what <c>ffmpeg -i</c> prints.</summary>
    public static async Task<VideoProbe> ProbeAsync(string path)
    {
        var output = new StringBuilder();
        // Without an output file ffmpeg exits with an error after printing the input's facts.
        await RunFfmpegAsync(["-nostdin", "-hide_banner", "-i", path], line => output.AppendLine(line), allowFailure: true);
        return ParseProbe(output.ToString());
    }

    /// <summary>
    /// Escapes a path for a filter argument inside a filtergraph (lavfi, ffmpeg's -vf). The
    /// argument is unescaped twice, by the graph parser and then by the filter's option parser.
    /// </summary>
    public static string EscapeFilterPath(string path)
    {
        var option = path.Replace(@"\", @"\\").Replace(":", @"\:").Replace("'", @"\'");
        return option.Replace(@"\", @"\\").Replace("'", @"\'");
    }

    /// <summary>The frame height and length in ffmpeg's description of its input; zero where absent.</summary>
    internal static VideoProbe ParseProbe(string output)
    {
        var size = SizePattern.Match(output);
        return new VideoProbe(
            size.Success ? int.Parse(size.Groups[2].Value, CultureInfo.InvariantCulture) : 0,
            Clock(DurationPattern.Match(output)));
    }

    /// <summary>
    /// A render's progress 0..1 from one line of ffmpeg's output, or null when the line has no
    /// time or the length is unknown. The time is the output's, which runs
    /// <paramref name="speed"/> times faster than the source.
    /// </summary>
    internal static double? ParseProgress(string line, TimeSpan sourceDuration, double speed)
    {
        var time = TimePattern.Match(line);
        if (!time.Success || sourceDuration <= TimeSpan.Zero) return null;
        return Math.Clamp(Clock(time).TotalSeconds * speed / sourceDuration.TotalSeconds, 0, 1);
    }

    /// <summary>
    /// Runs the verified ffmpeg, handing each line it prints to <paramref name="onLine"/>, and
    /// throws when it exits with an error unless <paramref name="allowFailure"/>.
    /// </summary>
    internal static async Task RunFfmpegAsync(IEnumerable<string> args, Action<string>? onLine, bool allowFailure = false)
    {
        var ffmpeg = FfmpegBinary.ResolveVerifiedFfmpeg()
            ?? throw new InvalidOperationException("The bundled ffmpeg is missing or failed its integrity check.");
        var psi = new ProcessStartInfo(ffmpeg) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true };
        foreach (var arg in args) psi.ArgumentList.Add(arg);
        using var proc = Process.Start(psi) ?? throw new InvalidOperationException("ffmpeg did not start.");
        var last = "";
        // Progress lines end in a carriage return, which ReadLine also splits on.
        while (await proc.StandardError.ReadLineAsync() is { } line)
        {
            if (line.Length > 0) last = line;
            onLine?.Invoke(line);
        }
        await proc.WaitForExitAsync();
        if (proc.ExitCode != 0 && !allowFailure)
            throw new InvalidOperationException($"ffmpeg failed ({proc.ExitCode}): {last}");
    }

    private static TimeSpan Clock(Match m) => !m.Success ? TimeSpan.Zero :
        TimeSpan.FromHours(int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture))
        + TimeSpan.FromMinutes(int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture))
        + TimeSpan.FromSeconds(double.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture));
}
