using DORDEDOR.Engine;

namespace DORDEDOR.Tray;

/// <summary>
/// The explicit, client-only full-cost measurement behind the tray menu's full-cost item.
/// Measurement state lives here rather than in the tray shell.
/// </summary>
public sealed class FullCostMeasurement
{
    public enum Phase { Idle, MeasuringPlayback, MeasuringFrozen, Result, NothingPlaying }

    /// <summary>
    /// An int rather than a bool, so that Interlocked.Exchange can act as the reentrancy gate.
    /// </summary>
    private int _running;

    public Phase Current { get; private set; } = Phase.Idle;
    public double ResultCpu { get; private set; }
    public double ResultGpu { get; private set; }

    /// <summary>Raised after every phase write. Every write happens on the UI thread, straight
    /// line or across an await, so the handler is free to rebuild and re-show the menu.</summary>
    public event Action? PhaseChanged;

    /// <summary>Return to Idle when the menu closes mid-measurement, so the next open shows the
    /// action rather than a stale "measuring…" caption. No-op while the measurement is running.</summary>
    public void Reset()
    {
        // While a run is in progress its own phase writes take precedence; resetting here would be
        // overwritten on the run's next Set.
        if (_running == 1) return;
        Current = Phase.Idle;
        PhaseChanged?.Invoke();
    }

    /// <summary>
    /// Measure what DORDEDOR is costing right now: average system CPU and GPU while playing, again
    /// with playback frozen, and keep the difference. The freeze is released in a finally
    /// whatever happens. Runs up to ~10 s and is reentrancy-guarded, so mashing the menu item
    /// measures once.
    /// </summary>
    public async Task RunAsync(WallpaperEngine engine, PerfSampler sampler)
    {
        // A second call while one is running returns at once, so a repeated click does not start
        // another measurement.
        if (Interlocked.Exchange(ref _running, 1) == 1) return;
        try
        {
            // With nothing playing, the frozen reading would equal the playing one and the delta
            // would mean nothing.
            if (engine.PlayingDisplayCount == 0) { Set(Phase.NothingPlaying); return; }

            Set(Phase.MeasuringPlayback);
            var (playCpu, playGpu) = await SampleWindowAsync(sampler);

            // Isolate for the second window; the finally below releases the freeze whatever
            // happens, so video can't be left frozen.
            await engine.FreezeAllAsync(FreezeSource.Measurement);
            try
            {
                Set(Phase.MeasuringFrozen);
                // Let the player quiesce before measuring again.
                await Task.Delay(SettleMs);
                var (idleCpu, idleGpu) = await SampleWindowAsync(sampler);
                (ResultCpu, ResultGpu) = PerfMath.FullCostDeltas(playCpu, idleCpu, playGpu, idleGpu);
            }
            finally
            {
                // Awaited inside finally, so even a failed sample or a cancelled delay ends with
                // playback released.
                await engine.ReleaseMeasurementFrozenAsync();
            }

            Set(Phase.Result);
        }
        catch
        {
            // Any failure drops back to the action rather than leaving a "measuring…" caption or a
            // partial result on screen.
            Set(Phase.Idle);
        }
        finally
        {
            Interlocked.Exchange(ref _running, 0);
        }
    }

    private const int SampleSeconds = 4;
    private const int SettleMs = 2000;

    /// <summary>Prime the system counters so the first 1 s sample isn't the warm-up reading, then
    /// average 4 × 1 s samples.</summary>
    private static async Task<(double cpu, double gpu)> SampleWindowAsync(PerfSampler sampler)
    {
        // Both sampler calls block on counter reads, so they run on the thread pool to keep the
        // awaiting UI thread free.
        await Task.Run(() => { sampler.SampleSystemCpu(); sampler.SampleSystemGpu(); });
        double cpu = 0, gpu = 0;
        for (int i = 0; i < SampleSeconds; i++)
        {
            await Task.Delay(1000);
            var r = await Task.Run(() => (cpu: sampler.SampleSystemCpu(), gpu: sampler.SampleSystemGpu()));
            cpu += r.cpu; gpu += r.gpu;
        }
        // For example, four CPU readings of 10, 12, 11 and 11 average to 11.
        return (cpu / SampleSeconds, gpu / SampleSeconds);
    }

    private void Set(Phase phase)
    {
        Current = phase;
        PhaseChanged?.Invoke();
    }
}
