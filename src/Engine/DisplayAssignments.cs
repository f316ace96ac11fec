using System.Text.Json;
using DORDEDOR.Auth;

namespace DORDEDOR.Engine;

/// <summary>
/// The loop picked for each display (device id → loop id), kept in Preferences so a restart
/// brings each display's pick back. A display without a pick shows the inherited default.
/// </summary>
public sealed class DisplayAssignments
{
    public static DisplayAssignments Shared { get; } = new();

    private const string Key = "displayAssignments";
    private readonly object _gate = new();
    private readonly Dictionary<string, string> _picks;

    private DisplayAssignments()
    {
        try
        {
            _picks = Preferences.Get(Key) is { } json
                ? new Dictionary<string, string>(JsonSerializer.Deserialize<Dictionary<string, string>>(json) ?? new(), StringComparer.OrdinalIgnoreCase)
                : new(StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"[DisplayAssignments] load failed: {ex.Message}");
            _picks = new(StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>A copy of every display's pick.</summary>
    public IReadOnlyDictionary<string, string> All
    {
        get { lock (_gate) return new Dictionary<string, string>(_picks, StringComparer.OrdinalIgnoreCase); }
    }

    /// <summary>The loop that every display without a pick plays (the last one set as wallpaper), or "".</summary>
    public string InheritedDefault => Preferences.Get("lastLoopId") ?? "";

    /// <summary>Picks <paramref name="loopId"/> for one display.</summary>
    public void Set(string deviceId, string loopId)
    {
        lock (_gate)
        {
            _picks[deviceId] = loopId;
            Save();
        }
    }

    /// <summary>Forgets one display's pick.</summary>
    public void Clear(string deviceId)
    {
        lock (_gate)
        {
            if (_picks.Remove(deviceId)) Save();
        }
    }

    /// <summary>Forgets every display's pick.</summary>
    public void ClearAll()
    {
        lock (_gate)
        {
            _picks.Clear();
            Preferences.Remove(Key);
        }
    }

    private void Save() => Preferences.Set(Key, JsonSerializer.Serialize(_picks));
}
