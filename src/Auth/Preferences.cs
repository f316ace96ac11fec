using System.IO;
using System.Text.Json;

namespace DORDEDOR.Auth;

/// <summary>
/// The app's small persistent settings, per Windows user: one JSON object of string values in
/// %APPDATA%\DORDEDOR\preferences.json. Callers run on the UI, pool and timer threads, so every
/// access holds one lock.
/// </summary>
public static class Preferences
{
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DORDEDOR", "preferences.json");

    private static readonly object Gate = new();
    private static Dictionary<string, string>? _values;

    /// <summary>The stored value, or null when the key was never set or was removed.</summary>
    public static string? Get(string key)
    {
        lock (Gate) return Values().TryGetValue(key, out var value) ? value : null;
    }

    /// <summary>Stores the value and writes the file.</summary>
    public static void Set(string key, string value)
    {
        lock (Gate)
        {
            Values()[key] = value;
            Save();
        }
    }

    /// <summary>Forgets the key and writes the file.</summary>
    public static void Remove(string key)
    {
        lock (Gate)
        {
            if (Values().Remove(key)) Save();
        }
    }

    // Loaded once; a missing or unreadable file starts empty.
    private static Dictionary<string, string> Values()
    {
        if (_values != null) return _values;
        try
        {
            _values = File.Exists(FilePath)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath))
                : null;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"[Preferences] load failed: {ex.Message}");
        }
        return _values ??= new Dictionary<string, string>();
    }

    // Written to a temp file and then moved over the old one, so a crash mid-write never leaves
    // a half-written file.
    private static void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            var temp = FilePath + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(_values));
            File.Move(temp, FilePath, overwrite: true);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"[Preferences] save failed: {ex.Message}");
        }
    }
}
