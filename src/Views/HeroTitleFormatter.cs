/*
 * Turns a name into an uppercase title on two lines: the first word goes on the first line and the
 * rest on the second. A digit or Roman-letter word stays attached to the word before it.
 */
namespace DORDEDOR.Views;

public static class HeroTitleFormatter
{
    public static string Stack(string name)
    {
        var trimmed = (name ?? "").Trim();
        if (trimmed.Length == 0) return "";
        var words = trimmed.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var units = new List<string>();
        foreach (var w in words)
        {
            // A numeral joins the unit before it. "Alpha II Beta" gives the units "Alpha II" and
            // "Beta", and so "ALPHA II\nBETA". A leading numeral stays its own unit.
            if (units.Count > 0 && IsNumeralUnit(w))
                units[^1] = units[^1] + " " + w;
            else
                units.Add(w);
        }
        // A single unit keeps the trimmed text's inner spacing and gets no line break.
        if (units.Count <= 1) return trimmed.ToUpperInvariant();
        return (units[0] + "\n" + string.Join(" ", units.Skip(1))).ToUpperInvariant();
    }

    private static bool IsNumeralUnit(string w)
    {
        if (string.IsNullOrEmpty(w)) return false;
        if (w.All(char.IsDigit)) return true;
        foreach (var c in w)
        {
            var u = char.ToUpperInvariant(c);
            if (u != 'I' && u != 'V' && u != 'X') return false;
        }
        return true;
    }
}
