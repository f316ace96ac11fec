using DORDEDOR.Views;

namespace DORDEDOR.Tray;

/// <summary>
/// The tray icon: a left click toggles the dock, a right click toggles the tray panel, whose rows
/// are raised here as events for App. Nothing happens until <see cref="Initialize"/>.
/// </summary>
public sealed class TrayManager : IDisposable
{
    private System.Windows.Forms.NotifyIcon? _icon;
    private PerfSampler? _sampler;
    private readonly FullCostMeasurement _measurement = new();
    private TrayPanelActions? _actions;

    public event Action? OpenWindowRequested;
    public event Action? QuitRequested;
    public event Action? ShowDockRequested;
    public event Action<DockEdge>? DockEdgeRequested;
    public event Action<string>? UpgradeRequested;
    public event Action? SettingsRequested;
    public event Action? CheckForUpdatesRequested;
    public event Action? AboutRequested;
    public event Action? FreezeAllRequested;
    public event Action? UnfreezeAllRequested;
    public event Action<bool>? AboutPerfRequested;

    /// <summary>Shows the icon and builds what the panel reads.</summary>
    public void Initialize()
    {
        _sampler = new PerfSampler();
        var sampler = _sampler;
        _actions = new TrayPanelActions
        {
            Sampler = sampler,
            Measurement = _measurement,
            MpvProcesses = App.Engine.MpvProcesses,
            MeasureRequested = () => _ = _measurement.RunAsync(App.Engine, sampler),
            AboutPerfRequested = gpuPerApp => AboutPerfRequested?.Invoke(gpuPerApp),
            Invoke = Raise,
            DockEdgeRequested = edge => DockEdgeRequested?.Invoke(edge),
        };
        // The app bundles no icon file, so the tray shows the system's application icon.
        _icon = new System.Windows.Forms.NotifyIcon
        {
            Icon = System.Drawing.SystemIcons.Application,
            Text = "DORDEDOR",
            Visible = true,
        };
        _icon.MouseUp += (_, e) =>
        {
            if (e.Button == System.Windows.Forms.MouseButtons.Left) OpenWindowRequested?.Invoke();
            else if (e.Button == System.Windows.Forms.MouseButtons.Right) DockTrayPanel.Toggle(_actions);
        };
    }

    private void Raise(TrayMenuCommand command)
    {
        switch (command)
        {
            case TrayMenuCommand.Upgrade: UpgradeRequested?.Invoke("tray"); break;
            case TrayMenuCommand.ShowDock: ShowDockRequested?.Invoke(); break;
            case TrayMenuCommand.Settings: SettingsRequested?.Invoke(); break;
            case TrayMenuCommand.FreezeAll: FreezeAllRequested?.Invoke(); break;
            case TrayMenuCommand.UnfreezeAll: UnfreezeAllRequested?.Invoke(); break;
            case TrayMenuCommand.CheckForUpdates: CheckForUpdatesRequested?.Invoke(); break;
            case TrayMenuCommand.About: AboutRequested?.Invoke(); break;
            case TrayMenuCommand.Quit: QuitRequested?.Invoke(); break;
        }
    }

    /// <summary>Hides the icon; safe before Initialize.</summary>
    public void Dispose()
    {
        if (_icon != null)
        {
            _icon.Visible = false;
            _icon.Dispose();
            _icon = null;
        }
        _sampler?.Dispose();
        _sampler = null;
    }
}
