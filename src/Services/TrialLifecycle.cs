using System;
using System.Windows;
using System.Windows.Threading;
using DORDEDOR.Auth;
using DORDEDOR.Utilities;
using DORDEDOR.Views;

namespace DORDEDOR.Services;

/// <summary>
/// Tells the user when a trial has ended, once for that period.
///
/// The ending has to be detected: a trial seen live on this install that is no longer
/// active, with no full access left, is a finished trial. The seen flag is written only
/// while a trial is live, so a user who was never on one is not notified.
///
/// The content key announced last is what keeps a repeated evaluation from notifying
/// again; a different key notifies once more.
/// </summary>
public static class TrialLifecycle
{
    internal const string EndedTitle = "Your trial has ended";
    internal const string EndedBody = "Your 7 days of full access are up. " +
                                      "Your desktop is now on a free wallpaper.";
    internal const string EndedPrimary = "Keep full access";
    internal const string EndedSecondary = "Continue with free";

    /// <summary>Proof a trial was live on this install, so an absent value afterwards means it ended.</summary>
    private static string SeenKey(string uid) => "dordedor.trialSeen." + uid;
    /// <summary>The <see cref="EntitlementManager.ContentKey"/> announced last.</summary>
    private static string AcknowledgedKey(string uid) => "dordedor.trialEndedDeclined." + uid;

    /// <summary>Wired by App to open its subscribe modal.</summary>
    public static Action? OpenSubscribeModal { get; set; }

    public readonly record struct State(
        bool SignedIn,
        bool TrialActive,
        bool HasFullAccess,
        bool TrialSeenBefore,
        string? AcknowledgedContentKey,
        string? CurrentContentKey);

    public enum Prompt { None, Ended }

    /// <summary>
    /// Exposed for tests. A signed-out user keeps the state for when they return. A trial
    /// never observed here is never announced: the user may have simply never had one.
    /// </summary>
    public static Prompt Decide(State s)
    {
        // Signed out or mid-trial: nothing to announce, and stored state is kept as it is.
        if (!s.SignedIn || s.TrialActive) return Prompt.None;
        if (!s.TrialSeenBefore || s.HasFullAccess) return Prompt.None;
        // A null acknowledged key against a non-null current key differs, so the first ending is
        // announced.
        if (s.AcknowledgedContentKey != s.CurrentContentKey) return Prompt.Ended;
        return Prompt.None;
    }

    public static void Evaluate()
    {
        var uid = AuthManager.Shared.Uid;
        if (string.IsNullOrEmpty(uid)) return;
        try
        {
            var state = Snapshot(uid);
            // A live trial only records the seen flag and never prompts.
            if (state.TrialActive)
            {
                // Recorded only while a trial is live, so the flag means one was witnessed.
                if (!state.TrialSeenBefore) Preferences.Set(SeenKey(uid), "1");
                return;
            }
            if (Decide(state) == Prompt.Ended)
            {
                // Acknowledged before showing: a crash must not turn into a recurring note.
                Preferences.Set(AcknowledgedKey(uid), state.CurrentContentKey!);
                AnalyticsService.TrialEnded();
                // Not claimed through the upsell slot, so this notice can show alongside a
                // reminder or nudge.
                ShowEnded();
            }
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"[TrialLifecycle] evaluate failed: {ex.Message}");
        }
    }

    /// <summary>Whether the next <see cref="Evaluate"/> would announce the end.</summary>
    public static bool WillAnnounceEnded()
    {
        var uid = AuthManager.Shared.Uid;
        if (string.IsNullOrEmpty(uid)) return false;
        // Same decision as Evaluate without writing anything; any failure reads as no
        // announcement.
        try { return Decide(Snapshot(uid)) == Prompt.Ended; }
        catch { return false; }
    }

    private static State Snapshot(string uid)
    {
        var m = EntitlementManager.Shared;
        return new State(
            SignedIn: AuthManager.Shared.IsSignedIn,
            TrialActive: m.IsTrialActive,
            HasFullAccess: m.HasFullAccess,
            TrialSeenBefore: Preferences.Get(SeenKey(uid)) == "1",
            AcknowledgedContentKey: Preferences.Get(AcknowledgedKey(uid)),
            CurrentContentKey: m.ContentKey);
    }

    private static void ShowEnded()
    {
        Post(() =>
        {
            NoticeDialog.Show(
                EndedTitle, EndedBody, EndedPrimary, EndedSecondary,
                keepAccess =>
                {
                    if (keepAccess) OpenSubscribeModal?.Invoke();
                },
                true);
            // The return value is never read by Post.
            return false;
        });
    }

    // Runs the dialog on the UI thread; a failure is traced rather than thrown.
    private static void Post(Func<bool> show)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null) return;
        dispatcher.BeginInvoke(() =>
        {
            try { show(); }
            catch (Exception ex) { StartupDiagnostics.Trace($"[TrialLifecycle] dialog failed: {ex.Message}"); }
        });
    }
}
