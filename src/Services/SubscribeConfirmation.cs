using System;
using System.Collections.Generic;

namespace DORDEDOR.Services;

/// <summary>What the subscribe modal shows for a confirmed purchase.</summary>
public sealed record SubscribeCard(string Title, string? Line, string? Primary, string? Secondary)
{
    /// <summary>The modal's own benefit rows. Empty outside the confirmation states.</summary>
    public IReadOnlyList<string> Benefits { get; init; } = Array.Empty<string>();
}

/// <summary>
/// The decision and the wording for the "subscription confirmed" modal.
///
/// Extracted to a pure class so the gating and the copy are testable without a window, a
/// network or the engine.
/// </summary>
public static class SubscribeConfirmation
{
    /// <summary>The card's button, which takes the user back to the library.</summary>
    public const string Browse = "Browse the library";

    // --- the decision ------------------------------------------------------------------

    /// <summary>The gate for opening the modal at all.</summary>
    public static bool ShouldConfirm(ProtocolLink link, bool wasSubscribed)
        => link.IsCheckout && link.Status == "success" && !wasSubscribed;

    // --- the card ----------------------------------------------------------------------

    /// <summary>
    /// <paramref name="wallpaperName"/> is null when the modal does not belong to a
    /// wallpaper.
    /// </summary>
    public static SubscribeCard Card(SubscribePhase phase, string? wallpaperName) => phase switch
    {
        SubscribePhase.Confirming => new SubscribeCard("Confirming your subscription", null, null, null),
        // Only the "Active" cards carry the benefits list.
        SubscribePhase.Active when wallpaperName is not null => new SubscribeCard(
            "You're subscribed", "Every wallpaper is unlocked.", "Set " + wallpaperName, Browse)
        {
            Benefits = PaywallBenefits.All
        },
        SubscribePhase.Active => new SubscribeCard(
            "You're subscribed", "Every wallpaper is unlocked.", Browse, null)
        {
            Benefits = PaywallBenefits.All
        },
        _ => new SubscribeCard(
            "Still confirming",
            "Checkout finished, but the confirmation has not reached DORDEDOR yet. It can take a minute.",
            "Check again", "Close")
    };
}

/// <summary>Where the subscribe confirmation stands.</summary>
public enum SubscribePhase { Confirming, Active, Delayed }
