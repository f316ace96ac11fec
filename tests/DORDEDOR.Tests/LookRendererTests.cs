using DORDEDOR.Media;

namespace DORDEDOR.Tests;

public class LookRendererTests
{
    // What ffmpeg 5.1 prints for `ffmpeg -i` on a short MP4.
    private const string ProbeOutput = """
        Input #0, mov,mp4,m4a,3gp,3g2,mj2, from 's.mp4':
          Metadata:
            major_brand     : isom
          Duration: 00:01:02.50, start: 0.000000, bitrate: 43 kb/s
          Stream #0:0[0x1](und): Video: h264 (High) (avc1 / 0x31637661), yuv420p(progressive), 2560x1440 [SAR 1:1 DAR 16:9], 36 kb/s, 30 fps, 30 tbr, 15360 tbn (default)
        At least one output file must be specified
        """;

    // Each special character is escaped for the filter's options and again for the graph.
    [Fact]
    public void Filter_paths_are_escaped_for_the_filtergraph()
        => Assert.Equal(@"C\\:\\\\Temp\\\\it\\\'s.cube", LookRenderer.EscapeFilterPath(@"C:\Temp\it's.cube"));

    [Fact]
    public void The_probe_reads_size_and_length_from_ffmpeg_output()
        => Assert.Equal(new VideoProbe(2560, 1440, TimeSpan.FromSeconds(62.5)), LookRenderer.ParseProbe(ProbeOutput));

    [Fact]
    public void A_probe_without_a_video_stream_reads_as_zero()
        => Assert.Equal(default, LookRenderer.ParseProbe("s.mp4: Invalid data found when processing input"));

    [Theory]
    // At double speed the output is half as long as the source.
    [InlineData("frame=   32 fps=0.0 q=-1.0 size=   9kB time=00:00:00.50 bitrate=73.6kbits/s speed=6.8x", 2.0, 0.5)]
    [InlineData("frame=    1 fps=0.0 q=0.0 size=   0kB time=N/A bitrate=N/A speed=0x", 1.0, null)]
    public void Render_progress_is_the_output_time_against_the_output_length(string line, double speed, double? expected)
        => Assert.Equal(expected, LookRenderer.ParseProgress(line, TimeSpan.FromSeconds(2), speed));
}
