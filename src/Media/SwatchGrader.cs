namespace DORDEDOR.Media;

/// <summary>Grades small preview frames on the CPU with the same colour math the renderer bakes.</summary>
public static class SwatchGrader
{
    /// <summary>
    /// A graded copy of a BGRA32 frame: every pixel through <see cref="LookEngine.Apply"/> at
    /// <paramref name="strength"/>, alpha kept.
    /// </summary>
    public static byte[] GradeBgra(byte[] pixels, Look look, double strength)
    {
        var graded = new byte[pixels.Length];
        for (int i = 0; i + 3 < pixels.Length; i += 4)
        {
            var (r, g, b) = LookEngine.Apply(look, pixels[i + 2] / 255.0, pixels[i + 1] / 255.0, pixels[i] / 255.0, strength);
            graded[i] = ToByte(b);
            graded[i + 1] = ToByte(g);
            graded[i + 2] = ToByte(r);
            graded[i + 3] = pixels[i + 3];
        }
        return graded;
    }

    private static byte ToByte(double v) => (byte)Math.Round(v * 255.0);
}
