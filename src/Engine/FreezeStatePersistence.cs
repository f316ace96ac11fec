using System.Text.Json;

namespace DORDEDOR.Engine;

/// <summary>
/// Pure JSON (de)serialization for the set of manually-frozen display device ids.
/// Loading is the safety boundary: malformed/missing json must yield empty, never
/// crash, and the result carries over the ORIGINAL per-device ids.
/// </summary>
public static class FreezeStatePersistence
{
    /// <summary>Settings key consumers use to read/write the persisted manual set.</summary>
    public const string ManualFreezesKey = "manualFreezes_v1";

    /// <summary>Serialize to a sorted, deduplicated JSON array.</summary>
    public static string ToJson(IEnumerable<string> deviceIds)
    {
        // Dedupe ignores case but the sort is ordinal, so the output is stable for the same input.
        // If two ids differ only in case, Distinct keeps the one that comes first in the input.
        var sorted = deviceIds.Distinct(StringComparer.OrdinalIgnoreCase)
                              .OrderBy(x => x, StringComparer.Ordinal)
                              .ToArray();
        return JsonSerializer.Serialize(sorted);
    }

    /// <summary>
    /// Deserialize from JSON, tolerating malformed/missing input → empty.
    /// Distinct case-insensitively, preserving ORIGINAL ids.
    /// </summary>
    public static HashSet<string> FromJson(string? json)
    {
        // Null, empty and whitespace-only input all mean "nothing frozen".
        if (string.IsNullOrWhiteSpace(json))
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        try
        {
            // A JSON "null" literal deserializes to null and is also turned into an empty set.
            var parsed = JsonSerializer.Deserialize<string[]>(json);
            // HashSet<string> with OrdinalIgnoreCase comparer dedupes and preserves original ids.
            return parsed is null
                ? new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                : new HashSet<string>(parsed, StringComparer.OrdinalIgnoreCase);
        }
        catch
        {
            // Malformed (or wrong-shape) JSON → empty, never crash.
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }
    }
}
