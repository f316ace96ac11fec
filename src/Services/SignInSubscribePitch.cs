using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using DORDEDOR.Utilities;

namespace DORDEDOR.Services;

/// <summary>
/// Shows the subscribe modal when the user explicitly signs in on a free account.
///
/// A free account never auto-opens at launch, so SubscriptionReminder at MinAccountAgeDays
/// is usually the first chance to show a pitch. A free user who signs in the same day never
/// sees it. The point is to offer a pitch to somebody who has just taken an action: they
/// already want an account.
///
/// At most once per launch, shared with the other upsells.
/// </summary>
public static class SignInSubscribePitch
{
    public enum Decision { None, Show, Cancel }

    /// <summary>
    /// 1 while a sign-in is armed, 0 otherwise; an int so Interlocked can swap it.
    /// </summary>
    private static int _pendingSignIn;

    /// <summary>Wired by App to open its Subscribe modal.</summary>
    public static Action? OpenSubscribeModal { get; set; }

    /// <summary>Arms the pitch for the next confirmed sign-in.</summary>
    public static void NoteInteractiveSignIn() =>
        Interlocked.Exchange(ref _pendingSignIn, 1);

    /// <summary>
    /// Disarms the pitch, so the modal does not open straight after the user consciously
    /// chose to subscribe.
    /// </summary>
    public static void Cancel() => Interlocked.Exchange(ref _pendingSignIn, 0);

    /// <summary>Exposed for tests.</summary>
    public static Decision Decide(bool pendingSignIn, bool statusConfirmed, bool hasFullAccess)
    {
        // Without a confirmed status the pitch stays armed, so a later confirmed callback can
        // still decide.
        if (!pendingSignIn || !statusConfirmed) return Decision.None;
        // Full access disarms the pitch without showing anything.
        return hasFullAccess ? Decision.Cancel : Decision.Show;
    }

    public static void EvaluateAfterSignIn(string? uid, bool statusConfirmed, bool hasFullAccess)
    {
        // A callback without a uid leaves the pitch armed.
        if (string.IsNullOrEmpty(uid)) return;
        try
        {
            var decision = Decide(
                pendingSignIn: _pendingSignIn == 1,
                statusConfirmed: statusConfirmed,
                hasFullAccess: hasFullAccess);
            if (decision == Decision.None) return;

            // Only one entitlement event wins, and it is possible for TryClaim to already
            // be taken by the time it runs.
            if (Interlocked.Exchange(ref _pendingSignIn, 0) != 1) return;
            if (decision != Decision.Show) return;
            // The upsell slot is claimed only for a Show, so a Cancel leaves it free for the nudge
            // or reminder.
            if (!SubscriptionUpsell.TryClaim()) return;

            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is null) return;

            // Deferred so the sign-in that produced this callback can land first, and so
            // the modal does not feel like it appeared under the user's click.
            Task.Delay(ShowDelay).ContinueWith(_ =>
                dispatcher.BeginInvoke(() =>
                {
                    try
                    {
                        AnalyticsService.SignInPitchShown();
                        OpenSubscribeModal?.Invoke();
                    }
                    catch (Exception ex)
                    {
                        StartupDiagnostics.Trace($"[SignInSubscribePitch] modal show failed: {ex.Message}");
                    }
                }));
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"[SignInSubscribePitch] evaluate failed: {ex.Message}");
        }
    }

    private static readonly TimeSpan ShowDelay = TimeSpan.FromSeconds(1);
}
