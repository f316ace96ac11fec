namespace DORDEDOR.Media;

/// <summary>
/// Hue/temperature -> nearest preset. The matcher only nominates which
/// preset a legacy setting corresponds to; it applies nothing itself.
/// </summary>
public static class LookMatcher
{
    // The warmth / intensity axes the presets are compared on.
    private static double Warmth(Look l) => (l.Gain.R - l.Gain.B) * 100.0;

    /// <summary>
    /// Scaled roughly to match the warmth axis: a saturation shift of 0.25 scores 25, and a
    /// red/blue gamma spread of 0.5 scores 30.
    /// </summary>
    private static double Intensity(Look l) =>
        Math.Abs(l.Saturation - 1.0) * 100.0 + Math.Abs(l.Gamma.R - l.Gamma.B) * 60.0;

    private static double WrapHue(double hue)
    {
        // C# % keeps the dividend's sign, so results lie in (-360, 360) and one ±360 shift brings
        // them into [-180, 180]. For example, 270 becomes -90.
        double h = hue % 360.0;
        if (h > 180.0) h -= 360.0;
        if (h < -180.0) h += 360.0;
        return h;
    }

    /// <summary>
    /// Nearest preset for a hue/temperature pair (hue wrapped to
    /// [-180, 180]): preset warmth is compared with the temperature, preset
    /// intensity with the hue magnitude plus the absolute temperature.
    /// Returns <c>Original</c> at both zero.
    /// </summary>
    public static Look Nearest(double hue, double temperature)
    {
        double h = WrapHue(hue);
        // Only an exact zero pair maps straight to the identity; any non-zero value goes through
        // the search.
        if (h == 0.0 && temperature == 0.0) return Look.Original;

        // map the request into the presets' units: hue spans ~180deg.
        double intensity = Math.Abs(h) / 180.0 * 100.0 + Math.Abs(temperature);

        var best = Look.Original;
        double bestD = double.MaxValue;
        foreach (var l in Look.All)
        {
            double d = Math.Abs(Warmth(l) - temperature)
                     + Math.Abs(Intensity(l) - intensity) * 0.5;
            if (d < bestD) { bestD = d; best = l; }
        }
        return best;
    }

    /// <summary>
    /// The look and strength a setting resolves to: a known id keeps its
    /// look (strength clamped to [0, 1], default 1), otherwise a legacy
    /// hue/temperature setting nominates its nearest preset at
    /// strength 1, otherwise the identity.
    /// </summary>
    public static (Look Look, double Strength) Resolve(
        string lookId, double? strength, double hue, double temperature)
    {
        // A known id wins over any legacy hue/temperature values passed alongside it.
        if (Look.IsKnown(lookId))
            return (Look.Resolve(lookId),
                    Clamp01(strength ?? 1.0));
        // Legacy settings ignore the supplied strength and always apply the matched preset in
        // full.
        if (hue != 0.0 || temperature != 0.0)
            return (Nearest(hue, temperature), 1.0);
        return (Look.Original, 1.0);
    }

    /// <summary>
    /// NaN fails both comparisons, so a NaN strength passes through unchanged.
    /// </summary>
    private static double Clamp01(double v) => v < 0 ? 0 : v > 1 ? 1 : v;
}
