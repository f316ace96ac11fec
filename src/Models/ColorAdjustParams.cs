namespace DORDEDOR.Models;

/// <summary>Hue and temperature adjustment values.</summary>
public sealed record ColorAdjustParams(double Hue, double Temperature);
