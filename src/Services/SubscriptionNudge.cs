using System;
using System.Windows;
using System.Windows.Threading;
using DORDEDOR.Auth;
using DORDEDOR.Utilities;
using DORDEDOR.Views;

namespace DORDEDOR.Services;

/// <summary>
/// Subscription reminder: a one-time note shown on the first launch on or after 14 days
/// past the day a free account was first seen signed in.
/// Shared store: Preferences, keyed by the signed-in uid.
///
/// Every gate is strict, so a launch inside the window shows nothing:
/// a signed-in, non-subscriber without full access, first seen 14+ days ago, not seen
/// before. A subscribed launch marks the note as seen for good.
/// </summary>
public static class SubscriptionNudge
{
    /// <summary>One-time note, this many whole days after a free account was first seen.</summary>
    public const int NudgeAfterDays = 14;

    private static string FirstSeenKey(string uid) => "dordedor.firstSeen." + uid;
    private static string SeenKey(string uid) => "dordedor.nudgeSeen." + uid;
    public static DateTimeOffset? GetFirstSeenUtc(string uid)
    {
        var raw = Preferences.Get(FirstSeenKey(uid));
        // Null for an absent or unparsable value; the stored form is Unix milliseconds as text.
        return raw is not null && long.TryParse(raw, out var ms)
            ? DateTimeOffset.FromUnixTimeMilliseconds(ms)
            : null;
    }

    /// <summary>Wired by App to open its subscribe modal.</summary>
    public static Action? OpenFullLibrary { get; set; }

    /// <summary>Test surface: shouldShow(firstSeenUtc, nowUtc, hasFullAccess, alreadySeen).</summary>
    public static bool ShouldShow(
        DateTimeOffset firstSeenUtc,
        DateTimeOffset nowUtc,
        bool hasFullAccess,
        bool alreadySeen) =>
        !hasFullAccess && !alreadySeen && (nowUtc - firstSeenUtc) >= TimeSpan.FromDays(NudgeAfterDays);

    /// <summary>
    /// Returns the stored first-seen day. With no anchor yet, stamps now and reports it as
    /// just stamped, so the note waits one full window. Bad stored data is treated as absent.
    /// </summary>
    internal static (DateTimeOffset firstSeenUtc, bool justStamped) EnsureFirstSeen(string uid)
    {
        var raw = Preferences.Get(FirstSeenKey(uid));
        if (raw is not null && long.TryParse(raw, out var ms))
            return (DateTimeOffset.FromUnixTimeMilliseconds(ms), false);
        var now = DateTimeOffset.UtcNow;
        // Stamped on any signed-in launch, subscribed or not, so the reminder can read the same
        // anchor.
        Preferences.Set(FirstSeenKey(uid), now.ToUnixTimeMilliseconds().ToString());
        return (now, true);
    }

    public static void EvaluateOnLaunch(string uid, bool subscribed, bool hasFullAccess)
    {
        if (string.IsNullOrEmpty(uid)) return;
        try
        {
            // Runs before the seen check so the anchor exists even once the note is done.
            var (firstSeenUtc, justStamped) = EnsureFirstSeen(uid);
            if (Preferences.Get(SeenKey(uid)) == "1") return;
            if (subscribed)
            {
                // A subscribed launch silences the note for good, even if the subscription lapses
                // later.
                Preferences.Set(SeenKey(uid), "1");
                return;
            }
            // A freshly stamped anchor is younger than 14 days, so this saves the check and one
            // launch.
            if (justStamped) return;
            if (!ShouldShow(firstSeenUtc, DateTimeOffset.UtcNow, hasFullAccess, alreadySeen: false)) return;
            // Claimed last, so a launch that fails any gate leaves the slot for the other upsells.
            if (!SubscriptionUpsell.TryClaim()) return;

            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is null) return;

            dispatcher.BeginInvoke(() =>
            {
                // Marked seen before showing, so a failed dialog still counts as the one-time
                // note.
                Preferences.Set(SeenKey(uid), "1");
                try
                {
                    NoticeDialog.Show(
                        Title, Body, PrimaryButton, SecondaryButton,
                        openFullLibrary =>
                        {
                            if (openFullLibrary) OpenFullLibrary?.Invoke();
                        });
                }
                catch (Exception ex)
                {
                    StartupDiagnostics.Trace($"[SubscriptionNudge] dialog show failed: {ex.Message}");
                }
            });
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"[SubscriptionNudge] evaluate failed: {ex.Message}");
        }
    }

    /// <summary>Subscribing silences the nudge for this uid.</summary>
    public static void OnSubscribed(string uid)
    {
        if (string.IsNullOrEmpty(uid)) return;
        try { Preferences.Set(SeenKey(uid), "1"); }
        catch (Exception ex) { Console.Error.WriteLine($"[SubscriptionNudge] mark-seen failed: {ex.Message}"); }
    }

    internal const string Title = "So glad you're here";

    // Thanks, then the library the user was never shown in full, framed as content.
    internal const string Body =
        "Thanks for keeping DORDEDOR on your desktop these past two weeks — it means a lot to me. " +
        "If you're enjoying the free wallpapers, there are 150+ more in the full library I'd love for you to see.";

    internal const string PrimaryButton = "Unlock the full library";
    internal const string SecondaryButton = "Maybe later";
}
