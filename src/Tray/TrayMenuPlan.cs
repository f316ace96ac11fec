using System.Collections.Generic;
using DORDEDOR.Views;

namespace DORDEDOR.Tray;

/// <summary>
/// One top-level menu row. Command is null for rows that run nothing (header, separators, account
/// row, perf block) and set for clickable rows and the Dock Position submenu. Label is empty where
/// the row's text is filled in at show-time or the row shows no text.
/// </summary>
public readonly record struct TrayMenuEntry(TrayMenuItemKind Kind, TrayMenuCommand? Command, string Label);

/// <summary>
/// The content and order of the right-click context menu, which is the tray's control surface. Only
/// top-level entries are modelled. The nested Dock Position items come from <see cref="Positions"/>, and
/// <see cref="IsCurrent"/> decides which one is checked. This is pure data and pure decisions with no WPF,
/// so the checkmark and enablement rules are unit-testable.
/// </summary>
public static class TrayMenuPlan
{
    /// <summary>The non-List wordmark header row (text wordmark).</summary>
    public const string Wordmark = "S C R Y R";

    /// <summary>The menu, top to bottom. The account row sits between the wordmark and Upgrade and is filled in at show-time.</summary>
    public static IReadOnlyList<TrayMenuEntry> Entries { get; } =
    [
        new(TrayMenuItemKind.WordmarkHeader, null, Wordmark),
        new(TrayMenuItemKind.Separator, null, ""),
        new(TrayMenuItemKind.AccountRow, null, ""),
        new(TrayMenuItemKind.Command, TrayMenuCommand.Upgrade, "Upgrade…"),
        new(TrayMenuItemKind.Separator, null, ""),
        new(TrayMenuItemKind.PerfBlock, null, ""),
        new(TrayMenuItemKind.Separator, null, ""),
        new(TrayMenuItemKind.Command, TrayMenuCommand.ShowDock, "Show Dock"),
        new(TrayMenuItemKind.Submenu, TrayMenuCommand.DockPosition, "Dock Position"),
        new(TrayMenuItemKind.Command, TrayMenuCommand.Settings, "Settings…"),
        new(TrayMenuItemKind.Separator, null, ""),
        new(TrayMenuItemKind.Command, TrayMenuCommand.FreezeAll, "Freeze All"),
        new(TrayMenuItemKind.Command, TrayMenuCommand.UnfreezeAll, "Unfreeze All"),
        new(TrayMenuItemKind.Separator, null, ""),
        new(TrayMenuItemKind.Command, TrayMenuCommand.CheckForUpdates, "Check for Updates…"),
        new(TrayMenuItemKind.Command, TrayMenuCommand.About, "About DORDEDOR"),
        new(TrayMenuItemKind.Separator, null, ""),
        new(TrayMenuItemKind.Command, TrayMenuCommand.Quit, "Quit DORDEDOR"),
    ];

    /// <summary>Dock positions in the Dock Position submenu, in the order left, right, top, bottom.</summary>
    public static IReadOnlyList<DockEdge> Positions { get; } =
        [DockEdge.Left, DockEdge.Right, DockEdge.Top, DockEdge.Bottom];

    /// <summary>Display label for a dock edge.</summary>
    public static string PositionLabel(DockEdge edge) => edge.ToString();

    /// <summary>The Upgrade row shows only for a user without full access.</summary>
    public static bool ShowsUpgrade(bool hasFullAccess) => !hasFullAccess;

    /// <summary>The checkmark rule for a Dock Position submenu item: only the current edge carries it.</summary>
    public static bool IsCurrent(DockEdge current, DockEdge candidate) => current == candidate;
}

/// <summary>What a tray menu row runs.</summary>
public enum TrayMenuCommand { Upgrade, ShowDock, DockPosition, Settings, FreezeAll, UnfreezeAll, CheckForUpdates, About, Quit }

/// <summary>The kinds of tray menu rows.</summary>
public enum TrayMenuItemKind { WordmarkHeader, Separator, AccountRow, Command, Submenu, PerfBlock }
