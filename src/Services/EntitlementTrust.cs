namespace DORDEDOR.Services;

/// <summary>
/// Pure decision logic for the entitlement channel's trust layer: which
/// verified payload to accept and persist. No IO, no clock reads — every input
/// arrives as a parameter, so the whole layer is unit-testable.
///
///  * <b>Never trust a response merely because it exists.</b> A version below
///    the stored high water is a replay, and a payload issued more than the
///    tolerance before the newest one already seen is stale.
///  * <b>Only a strictly newer issuedAt</b> re-anchors the clock.
///  * <b>Never roll back.</b> Accepted results raise the high water to the max
///    of the old and new value, so a replayed or reordered lower version is
///    inert instead of able to reset the record.
/// </summary>
public static class EntitlementTrust
{
    /// <summary>
    /// None means accepted; Result.Accepted tests for it.
    /// </summary>
    public enum RejectReason
    {
        None,
        /// <summary>entitlementVersion below the stored high water for this account.</summary>
        VersionReplay,
        /// <summary>issuedAt earlier, beyond the tolerance, than one already seen.</summary>
        Stale,
    }

    public readonly record struct Result(
        RejectReason Reason,
        int NewHighWater,
        long NewLastIssued,
        bool MovesClock)
    {
        public bool Accepted => Reason == RejectReason.None;
    }

    /// <summary>
    /// Client/server wall-clock skew tolerated when comparing issuedAt to the
    /// stored one: five minutes.
    /// </summary>
    private const long IssuedAtToleranceSeconds = 300;

    /// <param name="seenHighWater">Highest signed entitlementVersion this install has accepted for the user.</param>
    /// <param name="seenLastIssued">issuedAt of the newest accepted payload.</param>
    public static Result Evaluate(
        int seenHighWater,
        long seenLastIssued,
        int incomingVersion,
        long incomingIssuedAt)
    {
        // Rejected responses preserve the stored values and MUST NOT move the clock.
        if (incomingVersion < seenHighWater)
            return new Result(RejectReason.VersionReplay,
                seenHighWater, seenLastIssued, MovesClock: false);

        // A payload issued well before the newest one already seen is an older
        // twin, whatever its version.
        if (incomingIssuedAt + IssuedAtToleranceSeconds < seenLastIssued)
            return new Result(RejectReason.Stale,
                seenHighWater, seenLastIssued, MovesClock: false);

        // Max keeps both marks from ever decreasing, even for a payload accepted inside the skew
        // tolerance.
        var accepted = new Result(RejectReason.None,
            Math.Max(seenHighWater, incomingVersion),
            Math.Max(seenLastIssued, incomingIssuedAt),
            MovesClock: incomingIssuedAt > seenLastIssued);
        return accepted;
    }
}
