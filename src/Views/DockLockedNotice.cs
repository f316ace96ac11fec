namespace DORDEDOR.Views;

/// <summary>The dock's entries that need a subscription.</summary>
public enum DockLockedEntry { AdjustedShelfTile, NewPlaylistTile, PlaylistCardPlay, PreviewAdjustCircle, PreviewPlaylistChip }

/// <summary>Whether a locked entry stops the user.</summary>
public static class DockLockedNotice
{
    /// <summary>Gated exactly when the user lacks full access.</summary>
    public static bool IsGated(bool hasFullAccess) => !hasFullAccess;
}
