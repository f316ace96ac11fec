namespace DORDEDOR.Media;

/// <summary>
/// One named camera look: a 3x3 channel matrix, per-channel gamma and gain,
/// saturation about the luma line and an additive shadow tint.
///
/// "original" is the identity look: unit matrix, gamma and gain, saturation 1
/// and no shadow tint.
/// </summary>
public sealed record Look(
    string Id,
    string Name,
    LookGroup Group,
    // 3x3 row-major channel matrix applied to RGB before the colour
    // math. Rows feed R', G', B'.
    double[] Matrix,
    // Per-channel gamma (exponent) and gain (multiplier) -- classic lift /
    // gamma / gain reduced to what is computed per channel.
    (double R, double G, double B) Gamma,
    (double R, double G, double B) Gain,
    // Saturation about the luma line: 1 = unchanged, <1 = muted, >1 = punchy.
    double Saturation,
    // Additive tint of the shadows; zero = neutral shadows.
    (double R, double G, double B) ShadowTint)
{
    /// <summary>The reserved identity identifier.</summary>
    public const string OriginalId = "original";

    /// <summary>
    /// Ids match here by exact, case-sensitive comparison, unlike Resolve and IsKnown, so a look
    /// built elsewhere with id "Original" would not count as the identity and would get highlight
    /// rolloff.
    /// </summary>
    public bool IsOriginal => Id == OriginalId;

    /// <summary>
    /// Shared by every preset made without a matrix, so writing into this array would change all of
    /// them at once; treat it as read-only.
    /// </summary>
    public static readonly double[] Identity =
    {
        1, 0, 0,
        0, 1, 0,
        0, 0, 1,
    };

    /// <summary>
    /// Default gamma and gain: exponent 1 and multiplier 1 leave a channel unchanged.
    /// </summary>
    private static readonly (double, double, double) Unit = (1, 1, 1);
    /// <summary>
    /// Default shadow tint: nothing is added to the shadows.
    /// </summary>
    private static readonly (double, double, double) Zero = (0, 0, 0);

    /// <summary>The catalogue; the identity look comes first.</summary>
    public static readonly IReadOnlyList<Look> All = new[]
    {
        Make(OriginalId, "Original", LookGroup.Neutral),

        Make("solaris",  "Solaris",  LookGroup.Warm,
            gamma:      (0.78, 1.02, 1.55),
            gain:       (1.30, 1.05, 0.70),
            saturation: 1.25),

        Make("molten",   "Molten",   LookGroup.Warm,
            gamma:      (0.70, 1.05, 1.80),
            gain:       (1.35, 1.00, 0.55),
            saturation: 1.40),

        Make("rosegold", "Rose Gold", LookGroup.Warm,
            gamma:      (0.85, 1.15, 1.25),
            gain:       (1.25, 0.98, 0.95),
            saturation: 1.10,
            shadowTint: (0.05, 0.01, 0.03)),

        Make("ember",    "Ember",    LookGroup.Warm,
            gamma:      (0.80, 1.10, 1.40),
            gain:       (1.20, 0.92, 0.78),
            saturation: 1.20),

        Make("cyanotype", "Cyanotype", LookGroup.Cool,
            gamma:      (1.35, 1.10, 0.80),
            gain:       (0.75, 0.95, 1.30),
            saturation: 1.15),

        Make("deepsea",  "Deep Sea",  LookGroup.Cool,
            matrix: new double[] { 0.6, 0.0, 0.3,   0.0, 0.85, 0.2,   0.0, 0.2, 1.0 },
            gamma:      (1.50, 1.05, 0.85),
            gain:       (0.65, 1.00, 1.20),
            saturation: 1.20),

        Make("nocturne", "Nocturne", LookGroup.Cool,
            matrix: new double[] { 0.8, 0.0, 0.25,   0.0, 0.7, 0.15,   0.15, 0.0, 1.05 },
            gamma:      (1.45, 1.35, 0.95),
            saturation: 1.20),

        Make("glacier",  "Glacier",  LookGroup.Cool,
            gamma:      (1.25, 1.00, 0.88),
            gain:       (0.85, 1.05, 1.15),
            saturation: 1.10),

        Make("acid",        "Acid",        LookGroup.Glitch,
            matrix: new double[] { 0.35, 0.75, 0.0,   0.0, 1.05, 0.0,   0.0, 0.30, 0.75 },
            gamma:      (1.20, 0.85, 1.20),
            saturation: 1.35),

        Make("ultraviolet", "Ultraviolet", LookGroup.Glitch,
            matrix: new double[] { 1.0, 0.0, 0.35,   0.0, 0.75, 0.0,   0.25, 0.0, 1.0 },
            gamma:      (0.95, 1.35, 0.80),
            gain:       (1.05, 0.80, 1.25),
            saturation: 1.30),

        Make("emerald",   "Emerald",   LookGroup.Glitch,
            matrix: new double[] { 0.5, 0.5, 0.0,   0.0, 1.1, 0.15,   0.0, 0.35, 0.7 },
            gamma:      (1.30, 0.85, 1.15),
            saturation: 1.25),

        Make("vivid",     "Vivid",     LookGroup.Glitch,
            saturation: 1.75),

        Make("ash",       "Ash",       LookGroup.Neutral,
            gain:       (1.00, 0.98, 1.02),
            saturation: 0.35),

        Make("chrome",    "Chrome",    LookGroup.Neutral,
            gamma:      (1.10, 1.05, 0.95),
            gain:       (0.95, 1.00, 1.08),
            saturation: 0.45),

        Make("dusk",      "Dusk",      LookGroup.Neutral,
            gamma:      (1.30, 1.20, 1.00),
            gain:       (0.90, 0.92, 1.05),
            saturation: 0.75),

        Make("porcelain", "Porcelain", LookGroup.Neutral,
            gamma:      (0.95, 0.97, 1.02),
            gain:       (1.05, 1.02, 1.00),
            saturation: 0.55),
    };

    /// <summary>
    /// Holds only while the identity look stays first in All; reordering the catalogue would change
    /// what Original, Resolve's fallback and the matcher's starting candidate mean.
    /// </summary>
    public static readonly Look Original = All[0];

    /// <summary>
    /// Case-insensitive lookup; an unknown or mismatched id falls back to the identity look instead
    /// of failing, so callers that must tell unknown ids apart use IsKnown.
    /// </summary>
    public static Look Resolve(string id) =>
        All.FirstOrDefault(l => string.Equals(l.Id, id, StringComparison.OrdinalIgnoreCase))
        ?? Original;

    /// <summary>
    /// Same case-insensitive comparison as Resolve, so the two always agree on which ids exist.
    /// </summary>
    public static bool IsKnown(string id) =>
        All.Any(l => string.Equals(l.Id, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Omitted arguments fall back to the identity matrix, unit gamma and gain, saturation 1 and
    /// zero tint, so a preset lists only what differs from the original.
    /// </summary>
    private static Look Make(
        string id, string name, LookGroup group,
        double[]? matrix = null,
        (double, double, double)? gamma = null,
        (double, double, double)? gain = null,
        double saturation = 1.0,
        (double, double, double)? shadowTint = null) =>
        new(id, name, group,
            matrix ?? Identity,
            gamma ?? Unit,
            gain ?? Unit,
            saturation,
            shadowTint ?? Zero);
}

/// <summary>The family a look is listed under.</summary>
public enum LookGroup { Neutral, Warm, Cool, Glitch }
