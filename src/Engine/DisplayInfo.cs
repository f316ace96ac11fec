using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace DORDEDOR.Engine;

/// <summary>The connected displays, read from Windows each time they are asked for.</summary>
public static class DisplayInfo
{
    /// <summary>
    /// Every display. The id is the display's device name; where several monitors share one
    /// name (clones, phantom mirrors) each one's bounds are added so every id stays unique.
    /// </summary>
    public static IReadOnlyList<DisplayDescriptor> Enumerate()
    {
        var screens = Screen.AllScreens;
        return screens.Select(s =>
        {
            var r = s.Bounds;
            bool shared = screens.Count(o => o.DeviceName == s.DeviceName) > 1;
            var id = shared ? $"{s.DeviceName}@{r.Left},{r.Top},{r.Width}x{r.Height}" : s.DeviceName;
            return new DisplayDescriptor(id, FriendlyName(s.DeviceName), s.Primary,
                new DisplayBounds(r.Left, r.Top, r.Right, r.Bottom));
        }).ToList();
    }

    /// <summary>The tallest display's height in pixels; 0 when none is connected.</summary>
    public static int MaxPixelHeight() =>
        Enumerate().Select(d => d.Bounds.Bottom - d.Bounds.Top).DefaultIfEmpty(0).Max();

    /// <summary>Each display's "WxH", how many there are, and the primary's refresh rate in Hz (0 when unknown).</summary>
    public static (IReadOnlyList<string> resolutions, int displayCount, int primaryRefreshHz) ProfileForAnalytics()
    {
        var displays = Enumerate();
        var resolutions = displays.Select(d => $"{d.Bounds.Right - d.Bounds.Left}x{d.Bounds.Bottom - d.Bounds.Top}").ToList();
        var mode = new DevMode { dmSize = (short)Marshal.SizeOf<DevMode>() };
        int hz = Screen.PrimaryScreen is { } primary && EnumDisplaySettings(primary.DeviceName, EnumCurrentSettings, ref mode)
            ? mode.dmDisplayFrequency : 0;
        return (resolutions, displays.Count, hz);
    }

    // "\\.\DISPLAY2" reads as "Display 2".
    private static string FriendlyName(string deviceName)
    {
        var digits = new string(deviceName.Reverse().TakeWhile(char.IsDigit).Reverse().ToArray());
        return digits.Length > 0 ? $"Display {digits}" : deviceName;
    }

    private const int EnumCurrentSettings = -1;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplaySettings(string deviceName, int modeNum, ref DevMode devMode);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DevMode
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmDeviceName;
        public short dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
        public int dmFields, dmPositionX, dmPositionY, dmDisplayOrientation, dmDisplayFixedOutput;
        public short dmColor, dmDuplex, dmYResolution, dmTTOption, dmCollate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmFormName;
        public short dmLogPixels;
        public int dmBitsPerPel, dmPelsWidth, dmPelsHeight, dmDisplayFlags, dmDisplayFrequency;
        public int dmICMMethod, dmICMIntent, dmMediaType, dmDitherType, dmReserved1, dmReserved2, dmPanningWidth, dmPanningHeight;
    }
}
