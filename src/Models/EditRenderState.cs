namespace DORDEDOR.Models;

/// <summary>
/// Where one edit's render stands: its progress (0..1) while it runs, and the last failure's
/// message when the last run failed.
/// </summary>
public sealed record EditRenderState(double Progress, string? Error);
