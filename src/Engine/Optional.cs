namespace DORDEDOR.Engine;

/// <summary>A value that is given, where the parameter's null means "none given".</summary>
public readonly record struct Optional<T>(T Value);
