namespace DORDEDOR.Services;

/// <summary>
/// Grace-period arithmetic, isolated pure so it is unit-testable without the
/// rest of the desktop environment.
/// </summary>
public static class EntitlementGrace
{
    /// <summary>
    /// How soon a temporarily failing verification is retried.
    /// </summary>
    public static readonly TimeSpan MaxCheckInterval = TimeSpan.FromMinutes(15);

    /// <summary>Under 24 hours remaining, the grace period counts as nearing expiry.</summary>
    private const long NearingExpirySeconds = 24 * 60 * 60;

    /// <summary>
    /// Negative durations clamp to zero: a clock set BACK before the issue time yields no
    /// extra time, never a negative countdown.
    /// </summary>
    public static long RemainingSeconds(long expiresAt, long issuedAt, long trustedNow)
        => Math.Max(0, expiresAt - Math.Max(trustedNow, issuedAt));

    /// <summary>
    /// Expired means exactly zero seconds left. Anything from 1 to 86400 seconds is NearingExpiry,
    /// so exactly 24 hours left already counts as nearing.
    /// </summary>
    public static EntitlementManager.GraceState State(long expiresAt, long issuedAt, long trustedNow)
    {
        // Example: expiresAt 100000, issuedAt 1000, trustedNow 500 gives 99000. A now earlier than
        // issuedAt is lifted to issuedAt first.
        long remaining = RemainingSeconds(expiresAt, issuedAt, trustedNow);
        if (remaining <= NearingExpirySeconds)
            return remaining == 0 ? EntitlementManager.GraceState.Expired : EntitlementManager.GraceState.NearingExpiry;
        return EntitlementManager.GraceState.Active;
    }

    /// <summary>
    /// The next re-check falls a single second AFTER expiry once that is sooner than
    /// the usual 15 minutes; otherwise the ordinary 15-minute retry stands.
    /// </summary>
    public static TimeSpan NextCheck(long remainingSeconds)
        => remainingSeconds > 0 && remainingSeconds < MaxCheckInterval.TotalSeconds
            ? TimeSpan.FromSeconds(remainingSeconds + 1)
            : MaxCheckInterval;
}
