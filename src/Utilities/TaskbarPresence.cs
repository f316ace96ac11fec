using System.Windows;
using System.Windows.Interop;

namespace DORDEDOR.Utilities;

/// <summary>
/// "Show in Taskbar" preference, applied to every window of the application.
///
/// A hidden window gets ShowInTaskbar off and the WS_EX_TOOLWINDOW extended style, so it has
/// neither a taskbar entry nor an alt-tab entry. Each window's original ShowInTaskbar and
/// tool-window state is remembered on first use (the latter once it has a handle), so turning the
/// preference off restores it.
/// </summary>
public static class TaskbarPresence
{
    private const int GWL_EXSTYLE = -20;
    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern int GetWindowLong(IntPtr hWnd, int nIndex);
    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);
    private const int WS_EX_TOOLWINDOW = 0x80;
    private const int WS_EX_APPWINDOW = 0x40000;

    /// <summary>
    /// A nullable bool whose default is null, so "never recorded" can be told apart from a recorded
    /// false.
    /// </summary>
    private static readonly DependencyProperty OriginalShowInTaskbarProperty = DependencyProperty.RegisterAttached(
        "OriginalShowInTaskbar", typeof(bool?), typeof(Window), new PropertyMetadata(null));
    private static readonly DependencyProperty OriginalToolWindowProperty = DependencyProperty.RegisterAttached(
        "OriginalToolWindow", typeof(bool?), typeof(Window), new PropertyMetadata(null));

    /// <summary>Read live from the preference store, so a change affects windows opened later.</summary>
    public static bool Hidden => Auth.Preferences.Get("hideFromTaskbar") == "True";

    /// <summary>
    /// Registers a class handler for Loaded on every window in the application, so windows
    /// created after this call get the treatment without touching the call sites that
    /// construct them.
    /// </summary>
    public static void Watch()
    {
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
            new RoutedEventHandler((sender, _) => { if (sender is Window w) Apply(w); }));
    }

    /// <summary>Apply the preference to already-existing windows.</summary>
    public static void ApplyToAll()
    {
        var app = Application.Current;
        if (app == null) return;
        foreach (var w in app.Windows.OfType<Window>()) Apply(w);
    }

    /// <summary>
    /// Safe to call repeatedly: the originals are captured once, and every later call derives from
    /// them rather than from state this method has already changed.
    /// </summary>
    public static void Apply(Window window)
    {
        var hwnd = new WindowInteropHelper(window).Handle;

        bool original;
        if (window.GetValue(OriginalShowInTaskbarProperty) is bool saved)
        {
            original = saved;
        }
        else
        {
            original = window.ShowInTaskbar;
            // Captured before ShowInTaskbar is changed below, so the stored value is the window's
            // own setting.
            window.SetValue(OriginalShowInTaskbarProperty, original);
        }
        // Hiding always wins; otherwise the window gets back whatever it had originally.
        window.ShowInTaskbar = !Hidden && original;

        if (hwnd == IntPtr.Zero) return;   // the style is applied by a later Apply, once the handle exists
        // The tool-window state is recorded by the first Apply that has a handle to read it from.
        if (window.GetValue(OriginalToolWindowProperty) is not bool)
            window.SetValue(OriginalToolWindowProperty, (GetWindowLong(hwnd, GWL_EXSTYLE) & WS_EX_TOOLWINDOW) != 0);
        // Hidden, or originally a tool window: set WS_EX_TOOLWINDOW and drop WS_EX_APPWINDOW;
        // otherwise clear the tool-window bit.
        bool originalToolWindow = window.GetValue(OriginalToolWindowProperty) is bool t && t;
        int style = GetWindowLong(hwnd, GWL_EXSTYLE);
        int updated = Hidden || originalToolWindow
            ? (style | WS_EX_TOOLWINDOW) & ~WS_EX_APPWINDOW
            : style & ~WS_EX_TOOLWINDOW;

        // Written only on a real change, so a window whose style already matches sees no extra
        // style change.
        if (updated != style) SetWindowLong(hwnd, GWL_EXSTYLE, updated);
    }
}
