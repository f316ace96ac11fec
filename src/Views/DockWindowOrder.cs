/*
 * Decides what a dock toggle should do to a window: show it when hidden, hide it when it is
 * already this process's frontmost visible window, and raise it otherwise. IsFrontmostOfOurs finds
 * the first visible top-level window that user32 EnumWindows reports for the window's own process
 * and compares it with the window's handle. ActionFor feeds the window's visibility and that
 * result into Decide.
 */
using System.Windows;
using Microsoft.Win32;
using DORDEDOR.Utilities;

namespace DORDEDOR.Views
{
    public static class DockWindowOrder
    {
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool EnumWindows(EnumWindowsProc callback, nint lParam);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool IsWindowVisible(nint hwnd);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(nint hwnd, out uint processId);

        /// <summary>
        /// Hidden wins over frontmost: (false, true) gives Show, (true, true) gives Hide and (true,
        /// false) gives Raise.
        /// </summary>
        public static DockToggleAction Decide(bool isVisible, bool isFrontmost)
        {
            if (!isVisible) return DockToggleAction.Show;
            return isFrontmost ? DockToggleAction.Hide : DockToggleAction.Raise;
        }

        public static bool IsFrontmostOfOurs(System.Windows.Window window)
        {
            var handle = new System.Windows.Interop.WindowInteropHelper(window).Handle;
            // A window whose native handle has not been created yet counts as not frontmost.
            if (handle == nint.Zero) return false;
            GetWindowThreadProcessId(handle, out var ours);

            var frontmost = nint.Zero;
            EnumWindows((hwnd, _) =>
            {
                if (!IsWindowVisible(hwnd)) return true;
                GetWindowThreadProcessId(hwnd, out var pid);
                if (pid != ours) return true;
                frontmost = hwnd;
                // Returning false ends the enumeration, so frontmost keeps the first match.
                return false;
            }, nint.Zero);
            return frontmost == handle;
        }

        public static DockToggleAction ActionFor(System.Windows.Window window)
            => Decide(window.IsVisible, IsFrontmostOfOurs(window));

        private delegate bool EnumWindowsProc(nint hwnd, nint lParam);
    }

    /// <summary>What a dock toggle does.</summary>
    public enum DockToggleAction { Show, Hide, Raise }
}
