using System.Windows;
using System.Windows.Media;

namespace DORDEDOR.Utilities;

/// <summary>
/// Clip that follows an element's size: a RectangleGeometry with the rounded
/// corners, recreated on every SizeChanged.
/// Lives here (raw WPF, no theme dependency) so the SizeChanged wiring is
/// unit-testable against a bare element.
/// </summary>
public static class RoundedClip
{
    /// <summary>Keeps the clip in sync with the element's current size.</summary>
    public static void Apply(FrameworkElement element, double radius)
    {
        // The clip is recreated on each resize, so corners follow the size. The handler is never
        // removed and keeps the element captured.
        element.SizeChanged += (_, e) =>
            element.Clip = new RectangleGeometry(new Rect(0, 0, e.NewSize.Width, e.NewSize.Height), radius, radius);
    }
}
