using System;
using System.Collections.Generic;
using System.Globalization;

namespace DORDEDOR.Media;

/// <summary>
/// Auto‑names a saved edit (playlist item) — pure logic, no UI. Output readings:
///   "1.25×", "Look 50%", "Clip 2 Look", "Edit".
/// </summary>
public static class EditNameGenerator
{
    public static string Generate(string? sourceTitle, double speed, string lookId, double strength)
    {
        var tokens = new List<string>(2);

        // A Look that produces no colour change adds no token to the name.
        bool lookIsDefault = LookEngine.IsColourFree(lookId, strength);
        if (!lookIsDefault)
        {
            var look = Look.Resolve(lookId);
            // A full-strength Look uses its plain name; a reduced strength appends the percentage.
            tokens.Add(strength >= 0.999 ? look.Name : $"{look.Name} {Math.Round(strength * 100)}%");
        }

        bool speedIsDefault = Math.Abs(speed - 1.0) <= 1e-9;
        if (!speedIsDefault)
        {
            // 1.25 gives "1.25×", 2 gives "2.0×" and 1.333 gives "1.33×"; invariant culture keeps
            // the decimal point.
            tokens.Add(speed.ToString("0.0#", CultureInfo.InvariantCulture) + "×");
        }

        // With neither change the result is "Edit", or "<title> Edit" when a title is given.
        var linked = tokens.Count == 0 ? "Edit" : string.Join(" ", tokens);
        return string.IsNullOrWhiteSpace(sourceTitle) ? linked : $"{sourceTitle} {linked}";
    }

    /// <summary>Typed name wins; otherwise generate from facts.</summary>
    public static string Resolve(string? typed, string? sourceTitle, double speed, string lookId, double strength)
        => !string.IsNullOrWhiteSpace(typed) ? typed.Trim() : Generate(sourceTitle, speed, lookId, strength);
}
