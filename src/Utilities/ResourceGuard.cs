using System.Windows;

namespace DORDEDOR.Utilities;

/// <summary>
/// Guards an app-level <see cref="ResourceDictionary"/> against a merged sub-dictionary
/// that failed to materialize.
///
/// Each required sub-dictionary is checked through a sentinel key; a missing one is
/// re-merged once. One load attempt, then at most one re-merge, then degrade silently.
/// Never retries, never hangs.
/// </summary>
public static class ResourceGuard
{
    public readonly record struct Result(string Source, bool Recovered, bool StillMissing);

    /// <summary>(source merged by App's own XAML, a key it must resolve)</summary>
    public static readonly (string Source, string SentinelKey)[] Required =
    {
        ("Styles/Tokens.xaml", "IxnotroBgBrush"),                  // token baseline
        ("Styles/Components.xaml", "IxnotroPillButton"),           // shared button styles
    };

    /// <summary>True when <paramref name="key"/> resolves anywhere in the merge tree —
    /// own entries or any merged descendant.</summary>
    public static bool ContainsDeep(ResourceDictionary dict, string key)
    {
        if (dict.Contains(key)) return true;
        foreach (ResourceDictionary d in dict.MergedDictionaries)
            if (ContainsDeep(d, key)) return true;
        return false;
    }

    /// <summary>Own-key count plus each merged dictionary's source and count — makes a
    /// failed materialization visible in the startup trace instead of silent.</summary>
    internal static string Describe(ResourceDictionary dict)
    {
        var parts = new List<string> { $"own={dict.Count}" };
        foreach (ResourceDictionary d in dict.MergedDictionaries)
            parts.Add($"[{d.Source?.ToString() ?? "inline"} n={d.Count}]");
        return string.Join(" ", parts);
    }

    /// <summary>
    /// Ensures each required sub-dictionary is reachable from the app level.
    /// <paramref name="loader"/> defaults to a relative-URI load; tests inject a
    /// fake so the recovery path can be exercised deterministically.
    /// </summary>
    public static IReadOnlyList<Result> EnsureLoaded(
        ResourceDictionary appResources, Func<string, ResourceDictionary?>? loader = null)
    {
        loader ??= LoadFromPackUri;
        var results = new List<Result>();
        foreach (var (source, sentinel) in Required)
        {
            // Present sub-dictionaries produce no Result, so an empty list means nothing needed
            // recovery.
            if (ContainsDeep(appResources, sentinel)) continue;

            // Not materialized. Trace the sub-tree so a failed top-level load is visibly
            // distinguishable from a keys-empty outcome, then re-merge exactly once.
            StartupDiagnostics.Trace(
                $"[ResourceGuard] {source} did not merge (sentinel '{sentinel}' missing); " +
                $"tree: {Describe(appResources)}; re-merging");
            // A null from the loader skips the merge but still records a StillMissing result.
            var dict = loader(source);
            if (dict != null)
            {
                // A throwing merge is traced and the sentinel is rechecked, so the method never
                // throws from here.
                try { appResources.MergedDictionaries.Add(dict); }
                catch (Exception e) { StartupDiagnostics.Trace($"[ResourceGuard] re-merge of {source} threw: {e.Message}"); }
            }
            // Recovered and StillMissing are always opposites; both are kept for readability in
            // callers.
            bool recovered = ContainsDeep(appResources, sentinel);
            results.Add(new Result(source, recovered, !recovered));
            StartupDiagnostics.Trace(recovered
                ? $"[ResourceGuard] {source} recovered"
                : $"[ResourceGuard] {source} STILL missing after re-merge");
        }
        return results;
    }

    private static ResourceDictionary? LoadFromPackUri(string source)
    {
        // The URI is relative to the application, matching how App's XAML merges the same paths.
        try { return new ResourceDictionary { Source = new Uri(source, UriKind.Relative) }; }
        catch (Exception e) { StartupDiagnostics.Trace($"[ResourceGuard] could not load {source}: {e.Message}"); return null; }
    }
}
