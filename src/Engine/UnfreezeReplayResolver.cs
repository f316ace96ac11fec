using System;

namespace DORDEDOR.Engine;

/// <summary>
/// Result of resolving which engine id unfreeze should replay against.
/// </summary>
/// <param name="LoopOrItemId">Playlist: playlist item id (e.g. "edit:abc123" or synthetic).
/// Non-playlist: engine name (e.g. "edit:abc123" or title).</param>
/// <param name="EditId">Parsed edit id (GUID) when the engine id carried the "edit:" prefix, else null.</param>
/// <param name="Source">Where the resolved id came from.</param>
public sealed record ReplayChoice(string? LoopOrItemId, string? EditId, ReplaySource Source);

/// <summary>
/// Priority is playlist, then the displayed edit, then the saved assignment, and the first
/// applicable source wins.
/// </summary>
public static class UnfreezeReplayResolver
{
    private const string EditPrefix = "edit:";

    /// <summary>
    /// Pick the correct engine-replay id for unfreeze. Pure so unit tests don't need WPF or the engine.
    ///
    /// PLAYLIST active    → replay playlist current item (may itself be "edit:&lt;guid&gt;").
    /// EDIT / NO PLAYLIST → if displayEditId non-empty → the displayed edit's engine id ("edit:&lt;displayEditId&gt;").
    /// ELSE               → persisted assignment id already supplied as <c>persistedAssignmentId</c> by the caller.
    /// </summary>
    public static ReplayChoice Resolve(
        bool playlistActive,
        string? playlistCurrentItemId,
        string? displayEditId,
        string? persistedAssignmentId)
    {
        // While a playlist is active its item is the only answer; edit and assignment are not
        // consulted even when the item is null.
        if (playlistActive)
        {
            // An empty item id still goes through Split, unlike the edit and assignment ids, which
            // are skipped when empty.
            if (playlistCurrentItemId == null)
                return new ReplayChoice(null, null, ReplaySource.None);
            return Split(playlistCurrentItemId, ReplaySource.Playlist);
        }

        // A null or empty edit id falls through to the saved assignment.
        if (!string.IsNullOrEmpty(displayEditId))
            return Split(displayEditId, ReplaySource.Edit);

        if (!string.IsNullOrEmpty(persistedAssignmentId))
            return Split(persistedAssignmentId, ReplaySource.Assignment);

        return new ReplayChoice(null, null, ReplaySource.None);
    }

    /// <summary>
    /// Any source may carry the prefix, so splitting is applied the same way to all three.
    /// </summary>
    private static ReplayChoice Split(string engineId, ReplaySource source)
    {
        // "edit:<guid>" → strip the prefix so a caller can compare against LoopEdit.Id directly.
        // Also return the full id as LoopOrItemId for any loop-id match in playlist items (synthetic "edit:" id).
        if (engineId.StartsWith(EditPrefix, StringComparison.Ordinal))
        {
            // "edit:abc123" gives EditId "abc123"; a bare "edit:" gives an empty EditId rather
            // than null. The prefix match is case-sensitive.
            var guid = engineId[EditPrefix.Length..];
            return new ReplayChoice(engineId, guid, source);
        }
        // Ids without the prefix come back whole with a null EditId.
        return new ReplayChoice(engineId, null, source);
    }
}

/// <summary>Where a replay id came from.</summary>
public enum ReplaySource { None, Playlist, Edit, Assignment }
