namespace DORDEDOR.Views;

/// <summary>
/// Defaults are all false, zero and null, which plans a locked, unbuyable wallpaper: UNLOCK only.
/// </summary>
public readonly record struct DockPreviewActionInputs
{
    /// <summary>True when the wallpaper is unlocked (owned, or inside the subscription).</summary>
    public bool Unlocked { get; init; }

    /// <summary>
    /// True when a subscription is active — together with several displays it decides
    /// whether the all-displays circle is offered at all; otherwise it is hidden.
    /// </summary>
    public bool HasSubscription { get; init; }

    /// <summary>Attached displays.</summary>
    public int DisplayCount { get; init; }

    /// <summary>
    /// True when the wallpaper is already set on every attached display; the primary
    /// capsule then offers removal instead of setting.
    /// </summary>
    public bool OnEveryDisplay { get; init; }

    /// <summary>
    /// True when the store will sell this wallpaper. For a locked wallpaper it decides
    /// whether the pink BUY ghost before the UNLOCK capsule is offered. Unlocked wallpapers
    /// never show it.
    /// </summary>
    public bool Purchasable { get; init; }

    /// <summary>
    /// Price label such as "$1.55", used as the ghost's tooltip; null when the store has
    /// not been read.
    /// </summary>
    public string? BuyPriceLabel { get; init; }
}
