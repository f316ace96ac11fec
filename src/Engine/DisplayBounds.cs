namespace DORDEDOR.Engine;

/// <summary>A display's rectangle on the virtual desktop, in physical pixels (right and bottom exclusive).</summary>
public readonly record struct DisplayBounds(int Left, int Top, int Right, int Bottom);
