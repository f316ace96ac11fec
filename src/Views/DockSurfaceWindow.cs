using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace DORDEDOR.Views;

/// <summary>On-demand transparent topmost windows that float over the wallpaper. Screen-covering ones report
/// dimming so the Dock can react while they are open.</summary>
public abstract class DockSurfaceWindow : Window
{
    /// <summary>
    /// Set only after Loaded, so Closed can tell whether this window was ever counted.
    /// </summary>
    bool IsLoadedOnce { get; set; }

    /// <summary>Count of loaded screen-covering windows; the desktop is dimmed while any is open.</summary>
    static int _covering;
    /// <summary>
    /// The count is static and shared by every covering window, so overlapping cards keep the dim
    /// on until the last closes.
    /// </summary>
    public static bool CardIsDimming => _covering > 0;

    /// <summary>Fires after a cover window loads or closes, so each mode can re-evaluate.</summary>
    public static event Action DimmingChanged;

    protected Grid Root { get; private set; }

    protected DockSurfaceWindow(UIElement content, bool coversScreen)
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        ResizeMode = ResizeMode.NoResize;
        if (coversScreen)
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            // Work area, not full screen bounds.
            var area = SystemParameters.WorkArea;
            Left = area.Left; Top = area.Top; Width = area.Width; Height = area.Height;
            // Increments on load; the matching decrement below runs only when IsLoadedOnce was
            // set, keeping the counter balanced when a window closes before loading.
            Loaded += (_, _) => { _covering++; DimmingChanged?.Invoke(); };
            Closed += (_, _) => { if (IsLoadedOnce) { _covering--; DimmingChanged?.Invoke(); } };
            Loaded += (_, _) => IsLoadedOnce = true;
        }
        else
        {
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            SizeToContent = SizeToContent.WidthAndHeight;
        }
        Topmost = true;
        // Topmost drops while inactive so other apps can come in front; it comes back when the
        // window is reactivated.
        Activated += (_, _) => Topmost = true;
        Deactivated += (_, _) => Topmost = false;
        Root = new Grid { Children = { content } };
        Content = Root;
        // Escape closes every surface; Handled keeps the key from reaching the content.
        PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) { e.Handled = true; Close(); } };
    }

    /// <summary>Show a single instance of a surface, refocusing the open one instead of stacking copies.</summary>
    protected static T ShowSingle<T>(ref T existing, Func<T> create) where T : DockSurfaceWindow
    {
        // A window that was created but never loaded, or already closed, is replaced rather than
        // reactivated.
        if (existing is { IsLoaded: true })
        {
            existing.Activate();
            return existing;
        }
        var window = create();
        existing = window;
        // The closed hook lets subclasses clear their static slot, so the next Open makes a new
        // window.
        window.Closed += (_, _) => window.OnSurfaceClosed();
        window.Show();
        window.Activate();
        return window;
    }

    protected virtual void OnSurfaceClosed() { }
}
