using DORDEDOR.Models;

namespace DORDEDOR.Services;

/// <summary>
/// Mirrors a little of the user's state onto their users/{uid} document: when they last signed in
/// and which wallpaper they ended on. This part names the wallpaper; UserStateSync.Firestore.cs
/// writes the document.
/// </summary>
public static partial class UserStateSync
{
    /// <summary>
    /// The id and the name that the document stores for an engine id: ("", "") for none, a catalog
    /// loop's title, an edit's name (its "edit:" id kept). Any other id keeps its id with no name.
    /// </summary>
    public static (string normalizedId, string loopName) NormalizeForSync(string? loopId, IReadOnlyList<Loop> loops)
    {
        if (loopId is null) return ("", "");
        return (loopId, loops.FirstOrDefault(l => l.Id == loopId)?.Name ?? EditName(loopId) ?? "");
    }

    /// <summary>The edit's name when <paramref name="loopId"/> is an edit's engine id, else null.</summary>
    private static partial string? EditName(string loopId);
}
