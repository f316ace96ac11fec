namespace DORDEDOR.Models;

/// <summary>
/// Where one edit's render stands: running with its progress (0..1), or idle, with the last
/// failure's message when the last run failed.
/// </summary>
public sealed record EditRenderState(bool IsRendering, double Progress, string? Error);
