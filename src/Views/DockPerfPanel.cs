/*
 * Shows app-scope CPU and memory, per-engine GPU figures and a whole-machine line, refreshed about
 * once a second while the dock is open, plus a full-cost measurement button and an explanatory
 * link. The constructor builds every element once and keeps the text blocks it must later rewrite.
 * StartSampling subscribes to measurement phase changes and starts a loop that samples inside
 * Task.Run and applies each result through the dispatcher. StopSampling cancels that loop,
 * unsubscribes and resets the measurement, so calls must pair as start on open and stop on close.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DORDEDOR.Tray;

namespace DORDEDOR.Views;

/// <summary>
/// The bottom dock's "Performance" menu list: app-scope CPU and memory tiles,
/// per-engine GPU tiles (video decoder and graphics) and a whole-machine CPU/GPU line.
/// </summary>
public sealed class DockPerfPanel : StackPanel
{
    /// <summary>
    /// Height of the middle grid row; the tiles sit in rows 0 and 2, so this row only separates the
    /// CPU/memory pair from the two GPU tiles.
    /// </summary>
    private const double TileGap = 18;

    private readonly PerfSampler _sampler;
    private readonly FullCostMeasurement _measurement;
    /// <summary>
    /// Queried once per tick before Task.Run, so each sample sees the player processes present at
    /// that moment.
    /// </summary>
    private readonly Func<IReadOnlyList<Process>> _mpvProcesses;
    private readonly Action _measureRequested;
    private readonly Action<bool> _aboutRequested;

    private readonly TextBlock _cpuValue;
    private readonly TextBlock _memValue;
    private readonly TextBlock _decodeValue;
    private readonly TextBlock _graphicsValue;
    private readonly TextBlock _cpuCaption;
    private readonly TextBlock _memCaption;
    private readonly TextBlock _decodeCaption;
    private readonly TextBlock _graphicsCaption;
    private readonly TextBlock _machineLine;
    private readonly TextBlock _measureLabel;

    /// <summary>
    /// Non-null only while a sampling loop is live; StopLoop cancels, disposes and clears it.
    /// </summary>
    private CancellationTokenSource? _cts;

    // Whether the last sample's GPU figures were per-app; passed to the About
    // callback. Starts true until the first sample arrives.
    private bool _lastGpuPerApp = true;

    public DockPerfPanel(
        PerfSampler sampler,
        FullCostMeasurement measurement,
        Func<IReadOnlyList<Process>> mpvProcesses,
        Action measureRequested,
        Action<bool> aboutRequested)
    {
        _sampler = sampler;
        _measurement = measurement;
        _mpvProcesses = mpvProcesses;
        _measureRequested = measureRequested;
        _aboutRequested = aboutRequested;

        Children.Add(Eyebrow("DORDEDOR PERFORMANCE"));

        var grid = new Grid { Margin = new Thickness(0, 10, 0, 0) };
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.RowDefinitions.Add(new RowDefinition());
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(TileGap) });
        grid.RowDefinitions.Add(new RowDefinition());
        // Each Tile call assigns one value block and one caption block to these readonly fields
        // through out parameters, which C# allows only inside a constructor.
        grid.Children.Add(Tile("CPU", 0, 0, out _cpuValue, out _cpuCaption));
        grid.Children.Add(Tile("MEMORY", 0, 1, out _memValue, out _memCaption));
        grid.Children.Add(Tile("VIDEO DECODER", 2, 0, out _decodeValue, out _decodeCaption));
        grid.Children.Add(Tile("GRAPHICS", 2, 1, out _graphicsValue, out _graphicsCaption));
        Children.Add(grid);

        _machineLine = new TextBlock
        {
            FontFamily = DockFonts.Ui,
            FontSize = 10,
            Foreground = Resource("BvcMuted3Brush", Color.FromArgb(112, 255, 255, 255)),
            Margin = new Thickness(0, 10, 0, 0),
        };
        Children.Add(_machineLine);

        Children.Add(BuildMeasureButton(out _measureLabel));
        // The lambda reads _lastGpuPerApp when clicked, not when built, so About reflects the
        // newest sample.
        Children.Add(Link("About These Numbers…", () => _aboutRequested(_lastGpuPerApp)));

        // Only the four values get "…"; captions and the machine line stay empty until the first
        // sample arrives.
        ShowPlaceholders();
    }

    /// <summary>
    /// Starts the 1s sampling tick. Call on dock open and pair with
    /// <see cref="StopSampling"/> on close.
    /// </summary>
    public void StartSampling()
    {
        // Cancels and disposes any loop still running, so a second StartSampling call never leaves
        // two loops writing the same tiles. A result that landed while the panel was closed stays.
        StopLoop();
        // StopLoop removes this handler, so repeated StartSampling calls keep a single
        // subscription.
        _measurement.PhaseChanged += ShowMeasurement;
        // Syncs the button text with whatever phase the measurement reached while the panel was
        // closed.
        ShowMeasurement();
        _cts = new CancellationTokenSource();
        // fire-and-forget: the loop exits when _cts is cancelled by StopSampling().
        _ = SampleLoopAsync(_cts.Token);
    }

    public void StopSampling()
    {
        StopLoop();
        // A closing panel leaves no stale result or "measuring" caption for the next open.
        _measurement.Reset();
    }

    private void StopLoop()
    {
        // Cancelling makes the pending Task.Delay throw, which ends the loop at its next await.
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;
        _measurement.PhaseChanged -= ShowMeasurement;
    }

    /// <summary>
    /// The default arm covers any phase not listed and restores the idle button caption.
    /// </summary>
    private void ShowMeasurement() => _measureLabel.Text = _measurement.Current switch
    {
        FullCostMeasurement.Phase.MeasuringPlayback => "Measuring playback…",
        FullCostMeasurement.Phase.MeasuringFrozen => "Measuring with playback frozen…",
        FullCostMeasurement.Phase.Result => PerfMath.FormatFullCost(_measurement.ResultCpu, _measurement.ResultGpu),
        FullCostMeasurement.Phase.NothingPlaying => "Nothing is playing",
        _ => "Measure Full Cost…",
    };

    private async Task SampleLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            AppPerfSample sample;
            try
            {
                var mpvs = _mpvProcesses();
                // Passing CancellationToken.None lets a started sample finish; a result that
                // arrives after cancellation is dropped by the check below.
                sample = await Task.Run(() => _sampler.SampleApp(mpvs), CancellationToken.None);
            }
            catch
            {
                break; // sampler disposed — the panel is going away.
            }

            // StopSampling may have run while the sample was being taken, so the result is
            // discarded rather than written to a closed panel.
            if (ct.IsCancellationRequested) break;
            try
            {
                // A synchronous Dispatcher.Invoke from this pooled thread — await
                // Dispatcher.InvokeAsync would capture WPF's current
                // SynchronizationContext (this panel's UI thread) and resume there,
                // starving the dock's entrance/exit animation clocks for the whole
                // Task.Run.
                Dispatcher.Invoke(() => ApplySample(sample));
            }
            catch
            {
                break; // dispatcher gone — the panel is closing.
            }

            try
            {
                // The wait starts after the result is applied, so the real period is sample time
                // plus one second, not a fixed one second.
                await Task.Delay(1000, ct);
            }
            catch (TaskCanceledException)
            {
                // Task.Delay with a cancelled token throws TaskCanceledException, so this is the
                // usual exit after StopSampling.
                break;
            }
        }
    }

    private void ApplySample(AppPerfSample s)
    {
        // Kept only for the About link's callback.
        _lastGpuPerApp = s.GpuPerApp;
        // CPU and memory share one caption that depends on the player count. The GPU tiles share
        // another that also depends on whether the GPU figures were per-app.
        var appScope = PerfMath.AppScopeCaption(s.MpvCount);
        _cpuValue.Text = PerfMath.FormatCpu(s.CpuPercent);
        _cpuCaption.Text = appScope;
        _memValue.Text = PerfMath.FormatMemory(s.MemoryBytes);
        _memCaption.Text = appScope;
        var gpuScope = PerfMath.GpuScopeCaption(s.GpuPerApp, s.MpvCount);
        _decodeValue.Text = PerfMath.FormatGpu(s.GpuVideoDecode);
        _decodeCaption.Text = gpuScope;
        _graphicsValue.Text = PerfMath.FormatGpu(s.GpuGraphics);
        _graphicsCaption.Text = gpuScope;
        _machineLine.Text = PerfMath.FormatMachineLine(s.MachineCpuPercent, s.MachineGpuPercent);
    }

    private void ShowPlaceholders()
    {
        // Resets values only; captions keep their last text.
        foreach (var value in new[] { _cpuValue, _memValue, _decodeValue, _graphicsValue })
            value.Text = "…";
    }

    /// <summary>A metric tile: eyebrow title over a large-ish value over a one-line
    /// scope caption.</summary>
    private UIElement Tile(string title, int row, int column, out TextBlock value, out TextBlock caption)
    {
        var tile = new StackPanel();
        tile.Children.Add(Eyebrow(title));
        value = new TextBlock
        {
            FontFamily = DockFonts.UiSemiBold,
            FontSize = 19,
            Foreground = Resource("BvcTextStrongBrush", Color.FromArgb(235, 255, 255, 255)),
            Margin = new Thickness(0, 2, 0, 0),
        };
        tile.Children.Add(value);
        caption = new TextBlock
        {
            FontFamily = DockFonts.Ui,
            FontSize = 10,
            Foreground = Resource("BvcMuted3Brush", Color.FromArgb(112, 255, 255, 255)),
            Margin = new Thickness(0, 1, 0, 0),
        };
        tile.Children.Add(caption);
        // Sets the Grid attached properties on the tile itself, so the constructor only has to add
        // it to the grid.
        Grid.SetRow(tile, row);
        Grid.SetColumn(tile, column);
        return tile;
    }

    private UIElement BuildMeasureButton(out TextBlock label)
    {
        var text = new TextBlock
        {
            Text = "Measure Full Cost…",
            FontFamily = DockFonts.UiSemiBold,
            FontSize = 11,
            Foreground = Resource("BvcTextBrush", Color.FromArgb(235, 255, 255, 255)),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var button = new Border
        {
            Height = 28,
            CornerRadius = new CornerRadius(14),
            Background = Resource("BvcBgPanelBrush", Color.FromArgb(189, 10, 15, 20)),
            BorderThickness = new Thickness(1),
            BorderBrush = Resource("BvcLineBrush", Color.FromArgb(26, 255, 255, 255)),
            Margin = new Thickness(0, 12, 0, 0),
            Cursor = Cursors.Hand,
            Child = text,
        };
        button.MouseLeftButtonUp += (_, e) =>
        {
            // Marking the event handled stops it from bubbling to the containing dock elements.
            e.Handled = true;
            _measureRequested();
        };
        // Handed back so ShowMeasurement can replace the button's text as the measurement phase
        // changes.
        label = text;
        return button;
    }

    private UIElement Link(string text, Action onClick)
    {
        var link = new TextBlock
        {
            Text = text,
            FontFamily = DockFonts.Ui,
            FontSize = 11,
            Foreground = Resource("BvcSkyBrush", Color.FromRgb(0x0e, 0xa5, 0xe9)),
            Margin = new Thickness(0, 10, 0, 0),
            Cursor = Cursors.Hand,
        };
        // The click runs on mouse-up over the text, the same way as the measure button.
        link.MouseLeftButtonUp += (_, e) =>
        {
            e.Handled = true;
            onClick();
        };
        return link;
    }

    /// <summary>
    /// Shared header style for the panel title and each tile title.
    /// </summary>
    private static TextBlock Eyebrow(string text) => new()
    {
        Text = text,
        FontFamily = DockFonts.UiSemiBold,
        FontSize = 10,
        Foreground = Resource("BvcMutedBrush", Color.FromArgb(163, 255, 255, 255)),
    };

    /// <summary>
    /// Uses the application's brush when one exists under that key. If there is no application, the
    /// key is missing or the resource is not a Brush, it builds a new solid brush from the fallback
    /// colour on each call.
    /// </summary>
    private static Brush Resource(string key, Color fallback) =>
        Application.Current?.TryFindResource(key) as Brush ?? new SolidColorBrush(fallback);
}
