namespace DORDEDOR.Services;

/// <summary>
/// Playback authorization.
/// </summary>
public static class PlaybackGate
{
    /// <summary>
    /// Whether playback is permitted: the loop is free, the loop is owned, or
    /// the account has an active entitlement.
    /// </summary>
    public static bool Allowed(bool isFree, bool isOwned, bool hasActiveEntitlement)
        => isFree || isOwned || hasActiveEntitlement;
}
