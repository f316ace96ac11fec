namespace DORDEDOR.Media;

/// <summary>
/// Applies a <see cref="Look"/> to an RGB sample and bakes looks into
/// .cube LUTs.
/// </summary>
public static class LookEngine
{
    /// <summary>
    /// Rec. 709 luma weights; they sum to 1, so a grey input keeps its luma through the saturation
    /// step.
    /// </summary>
    private const double LumaR = 0.2126, LumaG = 0.7152, LumaB = 0.0722;
    /// <summary>
    /// Values up to 0.9 pass through untouched; only the top tenth of the range is compressed.
    /// </summary>
    private const double Knee = 0.9; // highlight knee

    /// <summary>
    /// The default size of BakeCube and ToCubeFile.
    /// </summary>
    public const int CubeSize = 48;

    /// <summary>
    /// The look's chain -- matrix -> gamma + gain -> saturation about
    /// luma -> shadow tint -> rolloff -> clamp -- blended against the
    /// input colour at <paramref name="strength"/>.
    /// </summary>
    public static (double R, double G, double B) Apply(
        Look look, double r, double g, double b, double strength = 1.0)
    {
        // Keeps the untouched input for the matrix, which must read all three original channels,
        // and for the final strength blend.
        var (or, og, ob) = (r, g, b);

        // 1) 3x3 matrix
        var m = look.Matrix;
        r = m[0] * or + m[1] * og + m[2] * ob;
        g = m[3] * or + m[4] * og + m[5] * ob;
        b = m[6] * or + m[7] * og + m[8] * ob;
        // Clamped before Math.Pow, since a negative base with a fractional exponent yields NaN.
        r = Math.Max(0.0, r);
        g = Math.Max(0.0, g);
        b = Math.Max(0.0, b);

        // 2) per-channel gamma + gain (lift/gamma/gain reduced to two)
        r = look.Gain.R * Math.Pow(r, look.Gamma.R);
        g = look.Gain.G * Math.Pow(g, look.Gamma.G);
        b = look.Gain.B * Math.Pow(b, look.Gamma.B);

        // 3) saturation about the luma line
        double l = LumaR * r + LumaG * g + LumaB * b;
        // At saturation 1 nothing changes; at 0 every channel collapses to luma l, and above 1
        // channels can leave [0, 1] until the later clamp.
        r = l + (r - l) * look.Saturation;
        g = l + (g - l) * look.Saturation;
        b = l + (b - l) * look.Saturation;

        // 4) shadow tint, weighted to the shadows
        double w = Math.Max(0.0, 1.0 - l * 3.0) * Math.Min(1.0, l * 6.0);
        // The weight is 0 at black, rises linearly to 1 by luma 1/6, then fades back to 0 at luma
        // 1/3. At l = 0.1, w = 0.7 * 0.6 = 0.42.
        r += look.ShadowTint.R * w;
        g += look.ShadowTint.G * w;
        b += look.ShadowTint.B * w;

        // 5) per-channel highlight rolloff. The original stays
        // hard-clamped.
        if (!look.IsOriginal)
        {
            // Example: v = 1.2 gives 0.9 + 0.1 * (1 - e^-3), about 0.995, so overshoot compresses
            // instead of clipping.
            r = Rolloff(r); g = Rolloff(g); b = Rolloff(b);
        }

        r = Clamp01(r); g = Clamp01(g); b = Clamp01(b);

        // 6) strength blend against the input colour
        if (strength >= 1.0) return (r, g, b);
        // Linear mix between input and result; strength 0 returns the clamped input, and a
        // negative strength pushes away from the look before clamping.
        return (
            Clamp01(or + (r - or) * strength),
            Clamp01(og + (g - og) * strength),
            Clamp01(ob + (b - ob) * strength));
    }

    // Soft knee above Knee, approaching 1 asymptotically.
    private static double Rolloff(double v)
    {
        if (v <= Knee) return v;
        return Knee + (1.0 - Knee) * (1.0 - Math.Exp(-(v - Knee) / (1.0 - Knee)));
    }

    /// <summary>
    /// NaN fails both comparisons and is returned unchanged.
    /// </summary>
    private static double Clamp01(double v) => v < 0 ? 0 : v > 1 ? 1 : v;

    /// <summary>
    /// True when the look leaves colours unchanged: zero strength, an
    /// unknown id or the original look.
    /// </summary>
    public static bool IsColourFree(string lookId, double strength) =>
        strength <= 0.0 || !Look.IsKnown(lookId) || Look.Resolve(lookId).IsOriginal;

    /// <summary>
    /// size^3 .cube LUT: the look's transform over an RGB ramp at the given
    /// strength, red varying fastest, computed with <see cref="Apply"/>.
    /// </summary>
    public static float[] BakeCube(Look look, double strength, int size = CubeSize)
    {
        var lut = new float[size * size * size * 3];
        // Grid steps of 1/(size-1) make the ramp hit 0 and 1 exactly. A size of 1 divides by zero
        // and produces NaN inputs.
        double d = size - 1;
        int n = 0;
        for (int bi = 0; bi < size; bi++)
        {
            double b = bi / d;
            for (int gi = 0; gi < size; gi++)
            {
                double g = gi / d;
                // Red is the innermost loop, giving the red-fastest ordering the .cube format
                // expects.
                for (int ri = 0; ri < size; ri++)
                {
                    var (r, g2, b2) = Apply(look, ri / d, g, b, strength);
                    lut[n++] = (float)r;
                    lut[n++] = (float)g2;
                    lut[n++] = (float)b2;
                }
            }
        }
        return lut;
    }

    /// <summary>Render <see cref="BakeCube"/> as standard .cube text.</summary>
    public static string ToCubeFile(Look look, double strength, int size = CubeSize)
    {
        var lut = BakeCube(look, strength, size);
        var sb = new System.Text.StringBuilder();
        // Invariant culture keeps the decimal separator a dot whatever the system locale.
        sb.Append("# DORDEDOR look: ").Append(look.Id).Append(" strength ")
          .Append(strength.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture))
          .Append('\n');
        sb.Append("LUT_3D_SIZE ").Append(size).Append('\n');
        // The domain is fixed to [0, 1], matching the ramp BakeCube samples.
        sb.Append("DOMAIN_MIN 0.0 0.0 0.0\n");
        sb.Append("DOMAIN_MAX 1.0 1.0 1.0\n");
        for (int i = 0; i < lut.Length; i += 3)
        {
            sb.Append(lut[i].ToString("0.######", System.Globalization.CultureInfo.InvariantCulture)).Append(' ');
            sb.Append(lut[i + 1].ToString("0.######", System.Globalization.CultureInfo.InvariantCulture)).Append(' ');
            sb.Append(lut[i + 2].ToString("0.######", System.Globalization.CultureInfo.InvariantCulture)).Append('\n');
        }
        return sb.ToString();
    }
}
