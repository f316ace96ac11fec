using System;
using DORDEDOR.Auth;

namespace DORDEDOR.Services;

/// <summary>
/// The single pure mapping from sign-in and subscription state to a human status, so the tray and the
/// Settings window use identical words. The possible results are "Full Access", "Free Trial until <date>",
/// "Free", or nothing at all when signed out. Every renderer reads <see cref="Current"/>. It is kept pure,
/// with no clock and no IO, so that it is testable.
/// </summary>
public static class AccountStatus
{
    /// <summary>
    /// The status categories. SignedOut maps to no text at all, so the tray omits its account row
    /// and Settings omits its status line.
    /// </summary>
    public enum Kind
    {
        /// <summary>
        /// Checked first in Resolve, so a signed-out user gets no status even if paying or trial
        /// flags are still set.
        /// </summary>
        SignedOut,
        /// <summary>
        /// Wins over Trial because Resolve tests paying before trialActive.
        /// </summary>
        FullAccess,
        /// <summary>
        /// Only this kind carries an end date, and the date may still be null.
        /// </summary>
        Trial,
        /// <summary>
        /// The fallback when signed in, not paying and with no active trial.
        /// </summary>
        Free,
    }

    /// <summary>
    /// TrialEndsAt is set only when Kind is Trial. Resolve stores null for every other kind.
    /// </summary>
    public readonly record struct Status(Kind Kind, DateTimeOffset? TrialEndsAt);

    /// <summary>
    /// Resolve the status from its real inputs. A paying user has Full Access even during a trial, because
    /// the trial wording is only for trialists. A signed-out user has no status at all.
    /// </summary>
    public static Status Resolve(bool signedIn, bool paying, bool trialActive, DateTimeOffset? trialEndsAt)
    {
        // Order matters here. Each check masks the ones after it, so moving the paying check below
        // the trial check would show trial wording to paying trialists.
        if (!signedIn)
            return new Status(Kind.SignedOut, null);
        if (paying)
            return new Status(Kind.FullAccess, null);
        // trialEndsAt passes through as given. A null end date makes Describe print just "Free
        // Trial".
        if (trialActive)
            return new Status(Kind.Trial, trialEndsAt);
        return new Status(Kind.Free, null);
    }

    /// <summary>Live status from the singletons. Callers re-read this when they surface.</summary>
    public static Status Current() => Resolve(
        AuthManager.Shared.IsSignedIn,
        EntitlementManager.Shared.IsPayingSubscriber,
        EntitlementManager.Shared.IsTrialActive,
        EntitlementManager.Shared.TrialEndsAt);

    /// <summary>Returns "Full Access", "Free Trial until <date>" or "Free", and null when signed out.</summary>
    public static string? Describe(Status status) => status.Kind switch
    {
        Kind.FullAccess => "Full Access",
        Kind.Trial => status.TrialEndsAt is { } t
            ? "Free Trial until " + FormatDate(t) : "Free Trial",
        Kind.Free => "Free",
        _ => null,
    };

    /// <summary>The tray's account row, "Account: ...", and null when signed out (no row).</summary>
    public static string? TrayLine(Status status) => Describe(status) is { } line
        ? "Account: " + line : null;

    /// <summary>The Settings window's status line, and null when signed out.</summary>
    public static string? SettingsLine(Status status) => Describe(status) is { } line
        ? "Status: " + line : null;

    // Formats a date such as "June 12, 2026", with no time of day.
    internal static string FormatDate(DateTimeOffset instant) =>
        instant.ToLocalTime().ToString("MMMM d, yyyy", System.Globalization.CultureInfo.CurrentCulture);
}
