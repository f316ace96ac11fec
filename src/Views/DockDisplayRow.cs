namespace DORDEDOR.Views;

/// <summary>
/// One row of the displays popover: whether the loop shows there and whether the display is
/// frozen. <see cref="DeviceId"/> "" is the row for every display at once.
/// </summary>
public sealed record DockDisplayRow(string DeviceId, string Label, bool Showing, bool Frozen);
