namespace DORDEDOR.Engine;

/// <summary>One connected display: its id (unique per monitor), the name shown to the user, whether it is the primary, and where it lies.</summary>
public sealed record DisplayDescriptor(string DeviceId, string FriendlyName, bool IsPrimary, DisplayBounds Bounds);
