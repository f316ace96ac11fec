using System.Diagnostics;
using System.Windows;

namespace DORDEDOR.Views;

public partial class PerfExplainerWindow : Window
{
    /// <summary>
    /// Explains why Task Manager's GPU % can look high; gpuPerApp picks whether the closing
    /// sentence says the figures cover DORDEDOR only or the whole system.
    /// </summary>
    public PerfExplainerWindow(bool gpuPerApp)
    {
        InitializeComponent();
        // Measured per-engine, the wallpaper is mostly VIDEO (decode) work — ~30% decode vs ~1% 3D.
        // Whether that's charged to "DORDEDOR" depends on the setting.
        GpuBullet.Text = "•  Task Manager's GPU number is the busiest single engine, so video decoding " +
            "can read as a high 'GPU %' while the 3D engine stays near idle. In our testing the wallpaper " +
            "measured about 30% decode and about 1% graphics. " +
            (gpuPerApp
                ? "The split shown here is DORDEDOR and its video players only."
                : "The GPU figures here reflect the whole system, not just DORDEDOR.");
    }

    private void OpenTaskManager_Click(object sender, RoutedEventArgs e)
    {
        // UseShellExecute lets the shell resolve taskmgr.exe and handle elevation; any launch
        // failure is swallowed so the dialog stays open.
        try { Process.Start(new ProcessStartInfo { FileName = "taskmgr.exe", UseShellExecute = true }); }
        catch { }
    }

    private void Ok_Click(object sender, RoutedEventArgs e) => Close();
}
