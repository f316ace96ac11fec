using System;
using System.Collections.Generic;

namespace DORDEDOR.Views;

/// <summary>
/// Turns ownership, subscription, store and display inputs into the one plan the row draws.
/// </summary>
public static class DockPreviewActions
{
    public static DockPreviewActionPlan Plan(DockPreviewActionInputs inputs)
    {
        // Locked wins over every other input: display count, subscription and OnEveryDisplay are
        // not read here.
        if (!inputs.Unlocked)
        {
            bool buy = ShowsBuyCapsule(inputs);
            // A locked wallpaper gets no circles: UNLOCK, with the buy ghost before it when it can be bought.
            return new DockPreviewActionPlan(
                Array.Empty<DockPreviewCircle>(), buy ? "BUY THIS WALLPAPER" : null,
                "UNLOCK", false, DockPreviewPrimaryStyle.FullGradient,
                buy ? inputs.BuyPriceLabel : null);
        }
        var circles = new List<DockPreviewCircle>
        {
            DockPreviewCircle.Adjust,
            DockPreviewCircle.Favourite,
            DockPreviewCircle.Playlist,
        };
        // With one display the labels speak of "wallpaper"; with several they speak of all
        // displays, even without a subscription.
        bool spans = inputs.DisplayCount > 1;
        if (spans && inputs.HasSubscription)
            circles.Add(DockPreviewCircle.Displays);

        // When already on every display the primary becomes a pink REMOVE ghost without an arrow.
        bool set = inputs.OnEveryDisplay;
        return new DockPreviewActionPlan(
            circles, null,
            set
                ? (spans ? "REMOVE FROM ALL DISPLAYS" : "REMOVE WALLPAPER")
                : (spans ? "SET ON ALL DISPLAYS" : "SET AS WALLPAPER"),
            PrimaryCarriesArrow: !set,
            set ? DockPreviewPrimaryStyle.PinkGhost : DockPreviewPrimaryStyle.BrandGradient);
    }

    /// <summary>
    /// The ghost appears ONLY for a locked wallpaper the store can actually sell.
    /// </summary>
    private static bool ShowsBuyCapsule(DockPreviewActionInputs inputs) => inputs.Purchasable;
}

/// <summary>The round buttons of the preview action row.</summary>
public enum DockPreviewCircle { Adjust, Favourite, Playlist, Displays }

/// <summary>How the preview's primary button is painted.</summary>
public enum DockPreviewPrimaryStyle { BrandGradient, FullGradient, PinkGhost }
