namespace DORDEDOR.Views;

/// <summary>A strip that the scroll chevrons drive: hold to scroll, click to page.</summary>
public interface IDockScrollTarget
{
    /// <summary>Raised when the offset or its maximum changes.</summary>
    event Action? ScrollChanged;

    /// <summary>Whether the strip can move in the direction (-1 back, +1 forward).</summary>
    bool CanScroll(int direction);

    /// <summary>Scrolls while a chevron is held.</summary>
    void HoldScroll(int direction);

    /// <summary>Stops a held scroll.</summary>
    void ReleaseScroll();

    /// <summary>Moves one page.</summary>
    void PageScroll(int direction);
}
