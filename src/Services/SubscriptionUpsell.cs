using System.Threading;

namespace DORDEDOR.Services;

/// <summary>
/// Shared session guard: at most one subscription upsell per app launch, whether that is
/// the reminder/nudge pair or the sign-in pitch.
///
/// <see cref="TryClaim"/> can run on background threads and on the UI thread, so the flag
/// is read with Volatile.Read and claimed with Interlocked.Exchange.
/// </summary>
public static class SubscriptionUpsell
{
    // Claimed atomically, so only one caller ever sees the 0 -> 1 change.
    private static int _shownThisRun;

    /// <summary>
    /// Volatile.Read so a thread sees the claim another thread made.
    /// </summary>
    public static bool DidShowThisRun => Volatile.Read(ref _shownThisRun) == 1;

    /// <summary>
    /// Exchange returns the old value; only the caller that found 0 gets true.
    /// </summary>
    public static bool TryClaim() => Interlocked.Exchange(ref _shownThisRun, 1) == 0;
}
