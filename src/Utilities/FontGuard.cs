using System.Windows;
using System.Windows.Media;

namespace DORDEDOR.Utilities;

/// <summary>
/// Replaces embedded font families that fail to load with Segoe UI, so a broken
/// font resource degrades to the system font instead of rendering wrongly.
/// </summary>
public static class FontGuard
{
    /// <summary>True only if <see cref="FontFamily.GetTypefaces"/> yields a typeface
    /// whose GlyphTypeface can be obtained.</summary>
    public static bool FontMaterializes(FontFamily f)
    {
        try
        {
            // A family counts as usable as soon as any one typeface yields glyphs. An empty
            // family, or one that throws, counts as broken.
            foreach (var typeface in f.GetTypefaces())
                if (typeface.TryGetGlyphTypeface(out _))
                    return true;
            return false;
        }
        catch { return false; }
    }

    /// <summary>Walks the tree and swaps any unmaterializable FontFamily to Segoe UI.
    /// Call before the first frame.
    /// Returns the number of replacements made (0 in a healthy build).</summary>
    public static int EnsureFontsOrFallback(ResourceDictionary appResources)
    {
        var replaced = ReplaceInDictionary(appResources);
        // Merged dictionaries are walked recursively, so the count covers the whole tree.
        foreach (ResourceDictionary dict in appResources.MergedDictionaries)
            replaced += EnsureFontsOrFallback(dict);
        return replaced;
    }

    private static int ReplaceInDictionary(ResourceDictionary dict)
    {
        int replaced = 0;

        var keys = new List<object>();
        // Keys are copied first because the loop below writes through the indexer.
        foreach (var k in dict.Keys) keys.Add(k);

        foreach (var key in keys)
        {
            // Only values typed FontFamily are checked; other resources are left untouched.
            if (dict[key] is FontFamily f && !FontMaterializes(f))
            {
                dict[key] = new FontFamily("Segoe UI");
                replaced++;
                StartupDiagnostics.Trace($"[FontGuard] embedded font failed to load, fell back to Segoe UI: {key}");
            }
        }
        return replaced;
    }
}
