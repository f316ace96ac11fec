using System;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using Windows.System;
using Windows.UI.Composition;
using Windows.UI.Composition.Desktop;
using WinRT;
using DORDEDOR.Utilities;

namespace DORDEDOR.Views
{
    /// <summary>
    /// The dock's feathered blur — the frosted slab that softens screen content behind the dock.
    ///
    /// The part of the band nearest the screen edge (FullBlurFraction of it) shows the host
    /// backdrop at full opacity. The rest fades out through FeatherStrips stacked strips, where
    /// strip i has opacity StripOpacity(i) = 1 - (i+0.5)/48. Strip 0 sits next to the solid
    /// part (~0.990) and the last strip at the band's inner end (~0.010).
    ///
    /// Where Composition is unavailable, accent blur-behind is used instead.
    /// </summary>
    public sealed class DockBlurBand : Window
    {
        /// <summary>
        /// Band thickness along a left or right edge, before BlurFraction and the extent fraction
        /// scale it.
        /// </summary>
        public const double VerticalBandThickness = 470;
        public const double HorizontalBandThickness = 300;
        public const double BlurFraction = 0.8;
        /// <summary>
        /// Fraction of the layer, measured from the screen edge, drawn at full opacity; the other
        /// 0.4 is split among the feather strips.
        /// </summary>
        public const double FullBlurFraction = 0.6;
        /// <summary>
        /// The band's extent fractions; the dock passes one to Apply.
        /// </summary>
        public static readonly double[] LayerExtents = { 1.0 };

        private DockEdge _edge = DockEdge.Bottom;

        /// <summary>
        /// Static, so every band in the process shares one Compositor, which the ??= below creates
        /// on first use.
        /// </summary>
        private static Compositor _compositor;
        private DesktopWindowTarget _target;
        private CompositionBackdropBrush _backdrop;
        private Windows.UI.Composition.ContainerVisual _root;

        // WS_EX_TRANSPARENT keeps the slab click-through. Applied once at SourceInitialized.
        private const int GWL_EXSTYLE = -20;
        private const int WS_EX_TRANSPARENT = 0x00000020;
        private const int WS_EX_TOOLWINDOW = 0x00000080;
        private const int WS_EX_NOACTIVATE = 0x08000000;

        private const uint SWP_NOSIZE = 0x0001, SWP_NOMOVE = 0x0002, SWP_NOACTIVATE = 0x0010;

        public DockBlurBand()
        {
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            ShowActivated = false;
            Topmost = true;
            IsHitTestVisible = false;
            WindowStartupLocation = WindowStartupLocation.Manual;
            Title = "DORDEDOR Blur";

            Background = Brushes.Transparent;

            SourceInitialized += (_, _) =>
            {
                var hwnd = new WindowInteropHelper(this).Handle;
                var src = HwndSource.FromHwnd(hwnd);
                // A transparent WPF root keeps the composition backdrop as the only fill
                // in this blur-only window.
                src.CompositionTarget.BackgroundColor = System.Windows.Media.Colors.Transparent;

                // Ex-styles are OR'd onto the current value so the styles WPF already set are
                // kept; WS_EX_TRANSPARENT lets clicks pass through to windows beneath.
                SetWindowLong(hwnd, GWL_EXSTYLE,
                    GetWindowLong(hwnd, GWL_EXSTYLE) | WS_EX_TRANSPARENT | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW);

                // Runs once the HWND exists, because both paths need a real window handle.
                if (!TryAttachFeatheredBackdrop(hwnd)) EnableAccentBlur(hwnd);
            };
        }

        // ---- feathered backdrop ----

        /// <summary>Number of strips in the feathered falloff.</summary>
        public const int FeatherStrips = 48;

        /// <summary>Opacity of feather strip i (0 = the strip next to the fully blurred part).</summary>
        public static float StripOpacity(int i) => 1f - (i + 0.5f) / FeatherStrips;

        /// <summary>
        /// Hooks a Composition desktop window target to this window and fills it with a
        /// HostBackdropBrush. Returns false when Composition is unavailable.
        /// </summary>
        private bool TryAttachFeatheredBackdrop(IntPtr hwnd)
        {
            try
            {
                // Margins of -1 extend the DWM frame over the whole client area, so the backdrop
                // can show through the transparent WPF root.
                var margins = new Margins { Left = -1, Right = -1, Top = -1, Bottom = -1 };
                DwmExtendFrameIntoClientArea(hwnd, ref margins);
                int useHostBackdrop = 1;
                DwmSetWindowAttribute(hwnd, DWMWA_USE_HOSTBACKDROPBRUSH, ref useHostBackdrop, sizeof(int));

                // Compositor needs a DispatcherQueue on the calling thread; one is created only
                // when the thread lacks one.
                if (DispatcherQueue.GetForCurrentThread() == null)
                {
                    var options = new DispatcherQueueOptions
                    {
                        Size = Marshal.SizeOf<DispatcherQueueOptions>(),
                        ThreadType = 2,    // current thread
                        ApartmentType = 2, // STA
                    };
                    // The out controller is discarded; a failing HRESULT becomes an exception and
                    // sends setup to the accent-blur path.
                    Marshal.ThrowExceptionForHR(CreateDispatcherQueueController(options, out _));
                }

                _compositor ??= new Compositor();

                // Each raw COM pointer taken here is released in its own finally, so a throw at
                // any step leaks no reference.
                IntPtr compositorPtr = MarshalInspectable<Compositor>.FromManaged(_compositor, true);
                try
                {
                    Guid interopId = typeof(ICompositorDesktopInterop).GUID;
                    Marshal.ThrowExceptionForHR(Marshal.QueryInterface(compositorPtr, in interopId, out IntPtr interopPtr));
                    try
                    {
                        var interop = (ICompositorDesktopInterop)Marshal.GetObjectForIUnknown(interopPtr);
                        // Passing true asks for a topmost target, which matches the window's
                        // Topmost setting.
                        interop.CreateDesktopWindowTarget(hwnd, true, out IntPtr targetPtr);
                        _target = DesktopWindowTarget.FromAbi(targetPtr);
                        // FromAbi has taken its own reference at this point, so the raw pointer
                        // from CreateDesktopWindowTarget is released.
                        Marshal.Release(targetPtr);
                    }
                    finally { Marshal.Release(interopPtr); }
                }
                finally { Marshal.Release(compositorPtr); }

                _backdrop = _compositor.CreateHostBackdropBrush();
                _root = _compositor.CreateContainerVisual();
                // The root follows the window's size, so every child offset and size is a 0..1
                // fraction of the window.
                _root.RelativeSizeAdjustment = Vector2.One;
                _target.Root = _root;
                Layout();
                return true;
            }
            catch (Exception ex)
            {
                StartupDiagnostics.Trace("[DockBlurBand] feathered backdrop unavailable, using accent blur: "
                    + ex.GetType().Name + ": " + ex.Message);
                // Clears partial state so that Layout returns early and later Apply calls only
                // move the window.
                _target = null;
                _root = null;
                return false;
            }
        }

        /// <summary>
        /// Rebuilds the strips for the current edge: a solid segment from the screen edge
        /// through FullBlurFraction of the band, then FeatherStrips strips of equal size
        /// covering the rest with opacity StripOpacity(i). Each strip is inserted on top.
        /// </summary>
        private void Layout()
        {
            // Does nothing unless the feathered backdrop was attached, which covers the
            // accent-blur path.
            if (_compositor == null || _root == null || _backdrop == null) return;
            // Children are cleared first so that changing edges never stacks a second set of
            // strips.
            _root.Children.RemoveAll();

            // Solid segment from the screen edge through FullBlurFraction of the band.
            AddSegment(0f, (float)FullBlurFraction, 1f);

            // Falloff over the remaining 40% of the band; each strip is
            // featherLength/48 long.
            float featherLength = 1f - (float)FullBlurFraction;
            // Example: strip 0 begins at 0.6 and is 0.4/48 ≈ 0.00833 long with opacity 1 - 0.5/48
            // ≈ 0.990; strip 47 ends at 1.0 with opacity ≈ 0.010.
            for (int i = 0; i < FeatherStrips; i++)
                AddSegment((float)FullBlurFraction + i * featherLength / FeatherStrips,
                    featherLength / FeatherStrips, StripOpacity(i));
        }

        private void AddSegment(float from, float length, float opacity)
        {
            SpriteVisual visual = _compositor.CreateSpriteVisual();
            visual.Brush = _backdrop;
            visual.Opacity = opacity;
            (Vector3 offset, Vector2 size) = _edge switch
            {
                DockEdge.Left => (new Vector3(from, 0f, 0f), new Vector2(length, 1f)),
                DockEdge.Right => (new Vector3(1f - from - length, 0f, 0f), new Vector2(length, 1f)),
                DockEdge.Top => (new Vector3(0f, from, 0f), new Vector2(1f, length)),
                _ => (new Vector3(0f, 1f - from - length, 0f), new Vector2(1f, length)),
            };
            visual.RelativeOffsetAdjustment = offset;
            visual.RelativeSizeAdjustment = size;
            _root.Children.InsertAtTop(visual);
        }

        // Fallback for environments without CoreMessaging/Composition support.
        private static void EnableAccentBlur(IntPtr hwnd)
        {
            // The struct is copied into unmanaged memory because the call takes a pointer to it;
            // that memory is freed once the call returns.
            AccentPolicy accent = new() { AccentState = ACCENT_ENABLE_BLURBEHIND };
            int size = Marshal.SizeOf(accent);
            IntPtr ptr = Marshal.AllocHGlobal(size);
            try
            {
                Marshal.StructureToPtr(accent, ptr, false);
                WindowCompositionAttributeData data = new()
                {
                    Attribute = 19,
                    Data = ptr,
                    SizeOfData = size,
                };
                SetWindowCompositionAttribute(hwnd, ref data);
            }
            finally { Marshal.FreeHGlobal(ptr); }
        }

        public void Apply(DockEdge edge, double extentFraction)
        {
            // Strips are rebuilt only when the edge changes; a change of extent alone only resizes
            // the window.
            if (_edge != edge)
            {
                _edge = edge;
                Layout();
            }
            // Sized against the primary screen only.
            Rect b = LayerRect(edge, SystemParameters.PrimaryScreenWidth,
                               SystemParameters.PrimaryScreenHeight, extentFraction);
            Left = b.Left; Top = b.Top;
            Width = b.Width; Height = b.Height;
        }

        /// <summary>
        /// Screen-plane layer rectangle. The layer spans the whole edge regardless of where the
        /// dock itself sits along it. For Top/Bottom the height is the band; for Left/Right the
        /// width is the band; the fill extent scales the band thickness.
        /// </summary>
        public static Rect LayerRect(DockEdge edge, double screenW, double screenH, double extentFraction)
        {
            bool vertical = edge is DockEdge.Left or DockEdge.Right;
            // Example: Bottom edge with extent 1 gives 0.8 × 300 = 240 px high; Left with extent
            // 0.5 gives 0.8 × 470 × 0.5 = 188 px wide.
            double band = BlurFraction * (vertical ? VerticalBandThickness : HorizontalBandThickness) * extentFraction;
            return edge switch
            {
                DockEdge.Left => new Rect(0, 0, band, screenH),
                DockEdge.Right => new Rect(screenW - band, 0, band, screenH),
                DockEdge.Top => new Rect(0, 0, screenW, band),
                _ => new Rect(0, screenH - band, screenW, band),
            };
        }

        /// <summary>Keep the layer BELOW <paramref name="above"/> in z-order.</summary>
        public void ShowBeneath(IntPtr above)
        {
            // Show comes first so the HWND exists before it is reordered.
            if (!IsVisible) Show();
            var hwnd = new WindowInteropHelper(this).Handle;
            // Places this window right after "above" in z-order, keeping the current position and
            // size and leaving activation alone.
            SetWindowPos(hwnd, above, 0, 0, 0, 0, SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE);
        }

        [DllImport("user32.dll")] private static extern int GetWindowLong(IntPtr h, int i);
        [DllImport("user32.dll")] private static extern int SetWindowLong(IntPtr h, int i, int v);
        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(IntPtr h, IntPtr after, int x, int y, int cx, int cy, uint f);
        [DllImport("user32.dll")]
        private static extern int SetWindowCompositionAttribute(IntPtr h, ref WindowCompositionAttributeData d);

        // ---- Win32 helper P/Invoke for the feathered backdrop ----

        private const int DWMWA_USE_HOSTBACKDROPBRUSH = 17;
        private const int ACCENT_ENABLE_BLURBEHIND = 3;

        [StructLayout(LayoutKind.Sequential)]
        private struct WindowCompositionAttributeData
        {
            public int Attribute; public IntPtr Data; public int SizeOfData;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct AccentPolicy
        {
            public int AccentState, AccentFlags, GradientColor, AnimationId;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct DispatcherQueueOptions
        {
            public int Size; public int ThreadType; public int ApartmentType;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct Margins
        {
            public int Left, Right, Top, Bottom;
        }

        [DllImport("dwmapi.dll")] private static extern int DwmExtendFrameIntoClientArea(
            IntPtr h, ref Margins m);
        [DllImport("dwmapi.dll")] private static extern int DwmSetWindowAttribute(
            IntPtr h, int attr, ref int value, int size);
        [DllImport("CoreMessaging.dll")] private static extern int CreateDispatcherQueueController(
            DispatcherQueueOptions options, out IntPtr controller);

        [ComImport, Guid("29E691FA-4567-4DCA-B319-D0F207EB6807"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface ICompositorDesktopInterop
        {
            void CreateDesktopWindowTarget(IntPtr hwnd, [MarshalAs(UnmanagedType.Bool)] bool isTopmost, out IntPtr target);
        }
    }
}
