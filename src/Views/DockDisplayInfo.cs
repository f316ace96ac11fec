namespace DORDEDOR.Views;

/// <summary>A display as the displays popover names it.</summary>
public sealed record DockDisplayInfo(string DeviceId, string FriendlyName);
