namespace DORDEDOR.Media;

/// <summary>A video's frame height in pixels and its length; zero where ffmpeg didn't say.</summary>
public readonly record struct VideoProbe(int Height, TimeSpan Duration);
