using System.Windows.Media;

namespace DORDEDOR.Views;

/// <summary>The dock's font families, used where a theme font key is absent.</summary>
public static class DockFonts
{
    public static FontFamily Ui { get; } = new("Segoe UI");
    public static FontFamily UiSemiBold { get; } = new("Segoe UI Semibold");
    public static FontFamily UiLight { get; } = new("Segoe UI Light");
    public static FontFamily Body { get; } = new("Segoe UI");
}
