using System;
using System.Windows;
using System.Windows.Threading;
using DORDEDOR.Auth;
using DORDEDOR.Utilities;
using DORDEDOR.Views;

namespace DORDEDOR.Services;

/// <summary>
/// Gentle recurring reminder for a signed-in account without full access.
///
/// Strict gates, all of which must hold:
/// <list type="bullet">
/// <item>A confirmed subscription status.</item>
/// <item>No full access.</item>
/// <item>Fewer than <see cref="MaxShows"/> times total, <see cref="CooldownDays"/> days since
/// the last show, and a first-seen day at least <see cref="MinAccountAgeDays"/> days old,
/// so a fresh account does not meet this surface on day one.</item>
/// <item>The one-per-launch upsell slot is unclaimed (shared with Nudge).</item>
/// </list>
///
/// Each show is counted and arms the cooldown; the primary button opens the subscribe
/// page modal.
/// </summary>
public static class SubscriptionReminder
{
    public const int CooldownDays = 7;
    public const int MaxShows = 4;
    public const int MinAccountAgeDays = 14;

    internal const string Title = "Still enjoying DORDEDOR?";
    internal const string Body =
        "The full library has 150+ wallpapers, plus Playlists to rotate your " +
        "favorites on a schedule and Playback Speed and Color to make any " +
        "wallpaper yours. Take a look whenever you like.";

    internal const string PrimaryButton = "Unlock the full library";
    internal const string SecondaryButton = "Not now";

    private static string LastShownKey(string uid) => "dordedor.reminderLastShown." + uid;
    private static string CountKey(string uid) => "dordedor.reminderCount." + uid;

    /// <summary>Wired by App to open its subscribe modal.</summary>
    public static Action? OpenFullLibrary { get; set; }

    /// <summary>Exposed for tests.</summary>
    public static bool ShouldShow(
        bool statusConfirmed,
        bool hasFullAccess,
        int shownCount,
        DateTimeOffset? lastShownUtc,
        DateTimeOffset? firstSeenUtc,
        DateTimeOffset nowUtc)
    {
        if (!statusConfirmed) return false;
        if (hasFullAccess) return false;
        // Four shows at most: counts 0 to 3 pass, 4 and above never show again.
        if (shownCount >= MaxShows) return false;
        // Seven full days: shown at day 0 noon, eligible again from day 7 noon.
        if (lastShownUtc is not null && (nowUtc - lastShownUtc.Value) < TimeSpan.FromDays(CooldownDays)) return false;
        // No first-seen day means the account's age is unknown, so it is not eligible.
        return firstSeenUtc is not null && (nowUtc - firstSeenUtc.Value) >= TimeSpan.FromDays(MinAccountAgeDays);
    }

    public static void EvaluateOnLaunch(string uid, bool statusConfirmed, bool hasFullAccess)
    {
        if (string.IsNullOrEmpty(uid)) return;
        try
        {
            int count;
            {
                var raw = Preferences.Get(CountKey(uid));
                // TryParse covers absent (null) and not-a-number alike.
                count = int.TryParse(raw, out var c) ? c : 0;
            }
            DateTimeOffset? lastShownUtc = null;
            var lastRaw = Preferences.Get(LastShownKey(uid));
            if (lastRaw is not null && long.TryParse(lastRaw, out var ms))
                lastShownUtc = DateTimeOffset.FromUnixTimeMilliseconds(ms);
            var firstSeen = SubscriptionNudge.GetFirstSeenUtc(uid);

            if (!ShouldShow(statusConfirmed, hasFullAccess, count, lastShownUtc, firstSeen, DateTimeOffset.UtcNow))
                return;
            // Claimed only once every gate passes, so a blocked reminder leaves the slot free.
            if (!SubscriptionUpsell.TryClaim()) return;

            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is null) return;

            dispatcher.BeginInvoke(() =>
            {
                // Counted before showing; a dialog that fails to open still uses a show and arms
                // the cooldown.
                Preferences.Set(LastShownKey(uid), DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString());
                Preferences.Set(CountKey(uid), (count + 1).ToString());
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
                    StartupDiagnostics.Trace($"[SubscriptionReminder] dialog show failed: {ex.Message}");
                }
            });
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"[SubscriptionReminder] evaluate failed: {ex.Message}");
        }
    }
}
