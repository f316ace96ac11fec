using System;
using System.Collections.Generic;

namespace DORDEDOR.Services;

/// <summary>
/// Loops whose source is a 30 frames per second capture.
///
/// Ids rather than an encoded filename suffix, so the list survives a catalog change.
/// </summary>
public static class ThirtyFpsLoops
{
    /// <summary>
    /// Case-insensitive, so "CME" and "cme" both match.
    /// </summary>
    private static readonly HashSet<string> Ids = new(StringComparer.OrdinalIgnoreCase)
    {
        "caged-jewel",
        "cme",
        "crawl",
        "fracture-sphere",
        "lucifers-eye",
        "old-gods",
        "pyramid-scape",
    };

    /// <summary>
    /// Null or empty ids are never in the set.
    /// </summary>
    public static bool Contains(string? loopId)
        => !string.IsNullOrEmpty(loopId) && Ids.Contains(loopId);
}
