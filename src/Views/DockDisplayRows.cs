namespace DORDEDOR.Views;

/// <summary>The displays popover's rows for one loop.</summary>
public static class DockDisplayRows
{
    /// <summary>
    /// The "everywhere" row (device id "") first, then one row per display in the order given. The
    /// everywhere row reads as the window's toggles act: showing when the loop is on every display
    /// (never with none), frozen when every display is.
    /// </summary>
    public static IReadOnlyList<DockDisplayRow> Build(
        IReadOnlyList<DockDisplayInfo> displays, string loopId,
        Func<string, string?> loopIdForDisplay, Func<string, bool> isFrozen)
    {
        var rows = displays.Select(d => new DockDisplayRow(
            d.DeviceId, d.FriendlyName,
            string.Equals(loopIdForDisplay(d.DeviceId), loopId, StringComparison.Ordinal),
            isFrozen(d.DeviceId))).ToList();
        rows.Insert(0, new DockDisplayRow("", "All displays",
            rows.Count > 0 && rows.All(r => r.Showing), rows.All(r => r.Frozen)));
        return rows;
    }
}
