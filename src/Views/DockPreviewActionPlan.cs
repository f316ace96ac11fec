using System.Collections.Generic;

namespace DORDEDOR.Views;

/// <summary>
/// WHICH BUTTONS THIS WALLPAPER GETS, decided in one place so the window renders from a
/// plan rather than re-deriving it. Built by <see cref="DockPreviewActions"/>.
/// </summary>
public readonly record struct DockPreviewActionPlan(
    /// <summary>
    /// The circles, left to right: adjust, favourite, playlist, and all displays — the last
    /// only with several displays and an active subscription. Empty for a locked wallpaper.
    /// </summary>
    IReadOnlyList<DockPreviewCircle> Circles,
    /// <summary>
    /// The pink GHOST capsule to the LEFT of the primary, present only when a locked
    /// wallpaper is purchasable. null otherwise.
    /// </summary>
    string? GhostLabel,
    /// <summary>Primary capsule label — UNLOCK, a REMOVE label, SET AS WALLPAPER, or SET ON ALL DISPLAYS.</summary>
    string PrimaryLabel,
    /// <summary>True on the SET labels, which carry a trailing arrow.</summary>
    bool PrimaryCarriesArrow,
    /// <summary>Brand gradient for SET, pink ghost for REMOVE, the full gradient for UNLOCK.</summary>
    DockPreviewPrimaryStyle PrimaryStyle,
    /// <summary>Tooltip on the ghost — the price label, or null.</summary>
    string? GhostTooltip = null);
