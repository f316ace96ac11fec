/*
 * Tests the look catalogue and its colour maths, the mapping of saved settings with legacy hue and
 * temperature to looks, and the naming of edits. Look resolves ids to catalogue entries.
 * LookEngine applies a look to one RGB triple at a given strength and writes it out as a cube LUT.
 * LookMatcher picks a look and a strength from a saved setting, and EditNameGenerator builds a
 * default name from the title, speed, look and strength.
 */
using System.Globalization;
using DORDEDOR.Media;

namespace DORDEDOR.Tests;

public class LookTests
{
    [Theory]
    [InlineData("SOLARIS", "solaris", true)]
    [InlineData("no-such-look", Look.OriginalId, false)]
    public void Ids_resolve_ignoring_case_and_unknown_ones_fall_back_to_original(string id, string resolved, bool known)
    {
        // Ids match in any case; an unknown id resolves to the original look but is not reported
        // as known.
        Assert.Equal(resolved, Look.Resolve(id).Id);
        Assert.Equal(known, Look.IsKnown(id));
    }

    [Fact]
    public void Catalogue_starts_with_the_identity_and_has_unique_ids()
    {
        // The first entry is the original look, and ids stay distinct even after lower-casing.
        Assert.True(Look.All[0].IsOriginal);
        Assert.Equal(Look.All.Count, Look.All.Select(l => l.Id.ToLowerInvariant()).Distinct().Count());
    }

    // Full white stays full: the original is clamped, never rolled off.
    [Fact]
    public void Original_leaves_colours_as_they_are()
    {
        var (or, og, ob) = LookEngine.Apply(Look.Original, 1.0, 1.0, 1.0);
        Assert.Equal(1.0, or, 12);
        Assert.Equal(1.0, og, 12);
        Assert.Equal(1.0, ob, 12);
    }

    [Fact]
    public void Overshoot_rolls_off_below_one_instead_of_clipping()
    {
        // Molten's red gain of 1.35 pushes a full red past 1.
        var (r, _, _) = LookEngine.Apply(Look.Resolve("molten"), 1.0, 0.5, 0.5);
        // The rolled-off red stays at or above 0.95 and strictly below 1.0, since BitDecrement
        // gives the largest double under 1.
        Assert.InRange(r, 0.95, Math.BitDecrement(1.0));
    }

    [Fact]
    public void Strength_blends_between_the_input_and_the_look()
    {
        var look = Look.Resolve("cyanotype");
        var (fr, fg, fb) = LookEngine.Apply(look, 0.4, 0.5, 0.6);
        var (hr, hg, hb) = LookEngine.Apply(look, 0.4, 0.5, 0.6, 0.5);

        // Strength 0 returns the input exactly, and strength 0.5 gives the midpoint of input and
        // full look on each channel, so the blend is linear.
        Assert.Equal((0.4, 0.5, 0.6), LookEngine.Apply(look, 0.4, 0.5, 0.6, 0.0));
        Assert.Equal((0.4 + fr) / 2, hr, 9);
        Assert.Equal((0.5 + fg) / 2, hg, 9);
        Assert.Equal((0.6 + fb) / 2, hb, 9);
    }

    /// <summary>
    /// The original look, any unknown id and any look at strength 0 count as colour-free; a known
    /// look at 0.5 does not, whatever the case of its id.
    /// </summary>
    [Theory]
    [InlineData("original", 1.0, true)]
    [InlineData("solaris", 0.0, true)]
    [InlineData("no-such-look", 1.0, true)]
    [InlineData("SOLARIS", 0.5, false)]
    public void Colour_free_means_zero_strength_unknown_or_original(string id, double strength, bool free)
        => Assert.Equal(free, LookEngine.IsColourFree(id, strength));

    [Fact]
    public void Cube_file_lists_red_fastest_in_invariant_culture()
    {
        var look = Look.Resolve("ember");
        // Switches the current culture to German, whose decimal comma would break the file if
        // formatting used it, and restores it in finally even if ToCubeFile throws.
        var saved = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        string cube;
        try { cube = LookEngine.ToCubeFile(look, 0.75, 2); }
        finally { CultureInfo.CurrentCulture = saved; }

        // A size of 2 gives 2×2×2 = 8 data lines after four header lines. Data start at lines[4]
        // with 0,0,0, and because red varies fastest, lines[5] is the entry for red 1, green 0,
        // blue 0, which is compared with Apply at the same strength.
        var lines = cube.TrimEnd('\n').Split('\n');
        Assert.Equal("# DORDEDOR look: ember strength 0.75", lines[0]);
        Assert.Equal("LUT_3D_SIZE 2", lines[1]);
        Assert.Equal(4 + 8, lines.Length);
        var (r, g, b) = LookEngine.Apply(look, 1, 0, 0, 0.75);
        Assert.Equal(new[] { (float)r, (float)g, (float)b },
            lines[5].Split(' ').Select(v => float.Parse(v, CultureInfo.InvariantCulture)), new FloatTolerance());
    }

    /// <summary>
    /// Compares floats within 1e-6; GetHashCode returns a constant, so values that count as equal
    /// always hash alike.
    /// </summary>
    private sealed class FloatTolerance : IEqualityComparer<float>
    {
        public bool Equals(float x, float y) => Math.Abs(x - y) < 1e-6;
        public int GetHashCode(float obj) => 0;
    }
}

public class LookMatcherTests
{
    /// <summary>
    /// Per the rows, zero hue and temperature pick the original look, a temperature of 80 picks
    /// molten, and a hue of 90 picks nocturne.
    /// </summary>
    [Theory]
    [InlineData(0, 0, "original")]
    [InlineData(0, 80, "molten")]
    // Hue wraps: 450 and -270 are both 90.
    [InlineData(450, 0, "nocturne")]
    [InlineData(-270, 0, "nocturne")]
    public void Legacy_hue_and_temperature_pick_the_nearest_preset(double hue, double temperature, string expected)
        => Assert.Equal(expected, LookMatcher.Nearest(hue, temperature).Id);

    /// <summary>
    /// A known id is matched in any case, and its strength is clamped to 0 to 1, with null read as
    /// 1. An empty id falls back to the legacy values, and an unknown id with neutral legacy values
    /// gives the original look.
    /// </summary>
    [Theory]
    [InlineData("Solaris", null, 0, 0, "solaris", 1.0)]
    [InlineData("solaris", 1.5, 0, 0, "solaris", 1.0)]
    [InlineData("solaris", -0.2, 0, 0, "solaris", 0.0)]
    // A known id wins over legacy values sent alongside it.
    [InlineData("ash", 0.4, 0, 80, "ash", 0.4)]
    // A legacy setting applies its preset in full whatever strength came with it.
    [InlineData("", 0.3, 0, 80, "molten", 1.0)]
    [InlineData("gone", 0.3, 0, 0, "original", 1.0)]
    public void Setting_resolves_to_a_look_and_strength(string id, double? strength, double hue, double temperature,
        string expectedId, double expectedStrength)
    {
        var (look, s) = LookMatcher.Resolve(id, strength, hue, temperature);
        Assert.Equal(expectedId, look.Id);
        Assert.Equal(expectedStrength, s);
    }
}

public class EditNameGeneratorTests
{
    /// <summary>
    /// The original look at speed 1 gives the title plus Edit, or just Edit with no title. Rose
    /// Gold shows as a display name, speed shows as a multiplier with at least one decimal, and a
    /// partial strength is rounded to a whole percent, so 0.456 becomes 46%.
    /// </summary>
    [Theory]
    [InlineData("Neon", 1.0, "original", 1.0, "Neon Edit")]
    [InlineData(null, 1.0, "original", 1.0, "Edit")]
    [InlineData("Neon", 1.25, "solaris", 1.0, "Neon Solaris 1.25×")]
    [InlineData("Neon", 2.0, "original", 1.0, "Neon 2.0×")]
    [InlineData("Neon", 1.0, "rosegold", 0.456, "Neon Rose Gold 46%")]
    public void Name_lists_the_look_then_the_speed(string? title, double speed, string look, double strength, string expected)
        => Assert.Equal(expected, EditNameGenerator.Generate(title, speed, look, strength));

    /// <summary>
    /// The typed name is trimmed, and a blank one falls back to the generated Neon 1.5×.
    /// </summary>
    [Theory]
    [InlineData("  My cut ", "My cut")]
    [InlineData("   ", "Neon 1.5×")]
    public void Typed_name_wins_over_the_generated_one(string? typed, string expected)
        => Assert.Equal(expected, EditNameGenerator.Resolve(typed, "Neon", 1.5, "original", 1.0));
}
