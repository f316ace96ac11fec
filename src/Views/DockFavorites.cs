using DORDEDOR.Auth;

namespace DORDEDOR.Views;

/// <summary>The user's favourite loops: a set of loop ids kept in <see cref="Preferences"/>.</summary>
public static class DockFavorites
{
    // One id per line; catalog ids never hold a line break.
    private const string Key = "dordedor.favorites.v1";

    /// <summary>Raised after the set changed, so the dock's Favorites shelf follows.</summary>
    public static event Action? Changed;

    /// <summary>The saved favourite ids; empty when none were saved.</summary>
    public static IReadOnlySet<string> Load() =>
        (Preferences.Get(Key) ?? string.Empty).Split('\n', StringSplitOptions.RemoveEmptyEntries).ToHashSet(StringComparer.Ordinal);

    /// <summary>Adds the loop when absent, removes it when present, and saves.</summary>
    public static void ToggleAndSave(string loopId)
    {
        var ids = new HashSet<string>(Load(), StringComparer.Ordinal);
        if (!ids.Remove(loopId)) ids.Add(loopId);
        Preferences.Set(Key, string.Join('\n', ids));
        Changed?.Invoke();
    }
}
