namespace DORDEDOR.Media;

/// <summary>A video's frame size in pixels and its length; zero where ffmpeg didn't say.</summary>
public readonly record struct VideoProbe(int Width, int Height, TimeSpan Duration);
