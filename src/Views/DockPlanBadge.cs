using DORDEDOR.Services;

namespace DORDEDOR.Views;

/// <summary>The dock's plan badge: hidden for a paid plan, FREE or TRIAL
/// otherwise.</summary>
public enum DockPlanBadgeKind { None, Free, Trial }

/// <summary>Pure mapping helpers for the dock badge, kept free of WPF.</summary>
public static class DockPlanBadge
{
    /// <summary>The badge for the current <see cref="AccountStatus"/>, read at call
    /// time so a status change since the dock rendered is reflected.</summary>
    public static DockPlanBadgeKind Current() => Resolve(AccountStatus.Current());

    /// <summary>Full access hides the badge, a trial shows TRIAL, anything else
    /// FREE.</summary>
    public static DockPlanBadgeKind Resolve(AccountStatus.Status status)
    {
        // Any status kind not listed here, including ones added to AccountStatus later, shows FREE
        // rather than hiding the badge.
        return status.Kind switch
        {
            AccountStatus.Kind.FullAccess => DockPlanBadgeKind.None,
            AccountStatus.Kind.Trial => DockPlanBadgeKind.Trial,
            _ => DockPlanBadgeKind.Free,
        };
    }

    /// <summary>"TRIAL" / "FREE", or <c>null</c> for a paid plan (badge hidden).</summary>
    public static string? Label(DockPlanBadgeKind badge) => badge switch
    {
        DockPlanBadgeKind.Free => "FREE",
        DockPlanBadgeKind.Trial => "TRIAL",
        _ => null,
    };

    /// <summary>
    /// Returns a resource key, not a brush; null lines up with Label returning null for a hidden
    /// badge.
    /// </summary>
    public static string? BrushKey(DockPlanBadgeKind badge) => badge switch
    {
        DockPlanBadgeKind.Free => "BvcSkyBrush",
        DockPlanBadgeKind.Trial => "BvcVioletBrush",
        _ => null,
    };

    /// <summary>True for every visible badge (FREE or TRIAL).</summary>
    public static bool OpensPaywall(DockPlanBadgeKind badge) =>
        badge is DockPlanBadgeKind.Free or DockPlanBadgeKind.Trial;
}
