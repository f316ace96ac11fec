using System.Diagnostics;
using System.Runtime.InteropServices;
using DORDEDOR.Engine;

namespace DORDEDOR.Tray;

/// <summary>
/// Pure derivations behind the performance view, kept free of Process, PerformanceCounter and
/// the network so they can be checked in isolation.
///
/// Every formatter emits <see cref="System.Globalization.CultureInfo.InvariantCulture"/>.
/// </summary>
public static class PerfMath
{
    /// <summary>
    /// A process's share of the WHOLE machine, 0..100, from the CPU-time delta between two
    /// sample ticks, normalised by the processor count so many-cored machines don't overstate
    /// the load.
    /// </summary>
    public static double CpuPercentOfMachine(TimeSpan prevCpuTime, TimeSpan nowCpuTime, long elapsedMs, int processorCount)
    {
        // Zero elapsed time, or a zero or negative core count, would divide by zero; 0 is reported
        // instead.
        if (elapsedMs <= 0 || processorCount <= 0) return 0;
        double cpuMs = (nowCpuTime - prevCpuTime).TotalMilliseconds;
        // For example, 400 ms of CPU over 1000 ms on 8 cores is 400/1000/8×100 = 5%.
        return Math.Clamp(cpuMs / elapsedMs / processorCount * 100.0, 0, 100);
    }

    /// <summary>
    /// "pid_&lt;N&gt;_luid_…_engtype_&lt;E&gt;" -- the PID is the numeric token between "pid_"
    /// and the next underscore.
    /// </summary>
    public static bool TryParseGpuInstancePid(string instanceName, out int pid)
    {
        pid = 0;
        const string prefix = "pid_";
        if (!instanceName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return false;
        // With no underscore after the digits, the rest of the string is taken as the number.
        int end = instanceName.IndexOf('_', prefix.Length);
        if (end < 0) end = instanceName.Length;
        // NumberStyles.None admits digits only, so a sign, spaces or an empty token fail to parse.
        return int.TryParse(instanceName.AsSpan(prefix.Length, end - prefix.Length),
            System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out pid);
    }

    /// <summary>The engine type token, e.g. "3D", "VideoDecode", "CopyEngine".</summary>
    public static string GpuEngineType(string instanceName)
    {
        int i = instanceName.LastIndexOf("engtype_", StringComparison.OrdinalIgnoreCase);
        // LastIndexOf, so the token is whatever follows the final "engtype_"; if it is absent the
        // result is "" and those readings group under an empty type.
        return i < 0 ? "" : instanceName[(i + "engtype_".Length)..];
    }

    /// <summary>
    /// Decode-pipeline engines: the ones that show frame decode actually running on the hardware.
    /// </summary>
    public static bool IsVideoDecodeEngine(string engineType) =>
        engineType.Equals("VideoDecode", StringComparison.OrdinalIgnoreCase)
        || engineType.Equals("VideoProcessing", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// GPU utilization as the busiest engine type, summing the instances of each type. With a
    /// set of PIDs only those processes' instances count; with null, the whole system does.
    /// </summary>
    public static double GpuUtilization(IEnumerable<(string Instance, double Percent)> readings, IReadOnlySet<int>? pids)
    {
        var byEngine = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        foreach (var (instance, percent) in readings)
        {
            // With a scope given, an instance whose PID does not parse is always excluded.
            if (pids != null && !(TryParseGpuInstancePid(instance, out int pid) && pids.Contains(pid))) continue;
            string engType = GpuEngineType(instance);
            // Instances of one engine type add up: two 3D instances at 30% and 25% count as 55%
            // for 3D.
            byEngine[engType] = byEngine.GetValueOrDefault(engType) + percent;
        }
        // Takes the busiest type rather than a total, since separate engine types run in parallel.
        return byEngine.Count == 0 ? 0 : Math.Clamp(byEngine.Values.Max(), 0, 100);
    }

    /// <summary>
    /// Decode and graphics load kept apart, split by engine type, because the two numbers are
    /// different work. Each is clamped to 0..100.
    /// </summary>
    public static (double Decode, double Graphics) GpuUtilizationSplit(IEnumerable<(string Instance, double Percent)> readings, IReadOnlySet<int>? pids)
    {
        double decode = 0, graphics = 0;
        foreach (var (instance, percent) in readings)
        {
            if (pids != null && !(TryParseGpuInstancePid(instance, out int pid) && pids.Contains(pid))) continue;
            if (IsVideoDecodeEngine(GpuEngineType(instance))) decode += percent;
            else graphics += percent;
        }
        // Everything not on the decode pipeline counts as graphics, copy engines included.
        return (Math.Clamp(decode, 0, 100), Math.Clamp(graphics, 0, 100));
    }

    /// <summary>
    /// Full cost = playback - frozen-idle, per figure, clamped at zero.
    /// </summary>
    public static (double Cpu, double Gpu) FullCostDeltas(double playingCpu, double frozenCpu, double playingGpu, double frozenGpu) =>
        (Math.Max(0, playingCpu - frozenCpu), Math.Max(0, playingGpu - frozenGpu));

    public static string FormatCpu(double pct) => pct.ToString("F1", System.Globalization.CultureInfo.InvariantCulture) + "%";
    /// <summary>
    /// GPU is rounded to a whole percent, while CPU keeps one decimal.
    /// </summary>
    public static string FormatGpu(double pct) => Math.Round(pct).ToString(System.Globalization.CultureInfo.InvariantCulture) + "%";

    /// <summary>
    /// The app-scope memory readout in GB: two decimals below 0.1 GB, one above.
    /// </summary>
    public static string FormatMemory(long bytes)
    {
        // Binary GB: 107,374,183 bytes is 0.10 GB and prints "0.1 GB"; 50 MB prints "0.05 GB".
        double gb = bytes / 1_073_741_824.0;
        string f = gb < 0.1 ? "F2" : "F1";
        return gb.ToString(f, System.Globalization.CultureInfo.InvariantCulture) + " GB";
    }

    public static string FormatFullCost(double cpu, double gpu) =>
        $"FULL COST  {FormatCpu(cpu)} CPU · {FormatGpu(gpu)} GPU";

    public static string FormatMachineLine(double machineCpu, double machineGpu) =>
        $"Machine  {FormatCpu(machineCpu)} CPU · {FormatGpu(machineGpu)} GPU";

    public static string AppScopeCaption(int mpvCount) =>
        mpvCount == 1 ? "DORDEDOR + 1 mpv" : $"DORDEDOR + {mpvCount} mpv";

    public static string GpuScopeCaption(bool perApp, int mpvCount) =>
        perApp ? AppScopeCaption(mpvCount) : "system-wide";
}

/// <summary>
/// Everything the sampler returns on a sample tick: CPU share and memory footprint of DORDEDOR and
/// its mpv processes, GPU decode and graphics load (per application where possible), the mpv
/// count, and whole-machine CPU and GPU.
/// </summary>
public readonly record struct AppPerfSample(
    double CpuPercent, long MemoryBytes, double GpuVideoDecode, double GpuGraphics, bool GpuPerApp, int MpvCount,
    double MachineCpuPercent, double MachineGpuPercent);

/// <summary>
/// Owns every PerformanceCounter instance, so counters are constructed once and sampled per
/// tick. A freshly constructed PerformanceCounter reads 0 on its first sample, so first calls
/// prime the counter and report 0. GPU engine instances are re-enumerated each tick, since
/// process restarts create and remove instance names.
/// </summary>
public sealed class PerfSampler : IDisposable
{
    private PerformanceCounter? _systemCpu;
    private PerformanceCounter? _machineCpu;
    private bool _gpuUnavailable;

    public AppPerfSample SampleApp(IReadOnlyList<Process> mpvs)
    {
        // The current process is always included, so the sample covers the app even when no mpv is
        // running.
        using var self = Process.GetCurrentProcess();
        var owned = new List<Process> { self };
        owned.AddRange(mpvs);

        // CPU per process, normalised to the whole machine:
        //   cpu = Δ(TotalProcessorTime) ms / Δ(TickCount64) ms / cores × 100
        long now = Environment.TickCount64;
        double cpuSum = 0;
        long memSum = 0;
        var seenPids = new HashSet<int>();
        foreach (var p in owned)
        {
            try
            {
                // Added before any call that may throw, so a process that exits mid-sample still
                // keeps its CPU baseline for this tick.
                seenPids.Add(p.Id);
                memSum += ProcessFootprint.Of(p);
                var cpuNow = p.TotalProcessorTime;
                // A process with no earlier baseline adds nothing on its first tick; it is only
                // counted from the second one.
                if (_prevCpu.TryGetValue(p.Id, out var prev))
                    cpuSum += PerfMath.CpuPercentOfMachine(prev.t, cpuNow, now - prev.tick, Environment.ProcessorCount);
                _prevCpu[p.Id] = (cpuNow, now);
            }
            catch { /* process exited between enumeration and sampling */ }
        }
        // Drops baselines for processes that are gone, so a reused PID does not measure against a
        // stale CPU time.
        foreach (int pid in _prevCpu.Keys.Where(id => !seenPids.Contains(id)).ToList()) _prevCpu.Remove(pid);

        // GPU, one pass over the GPU Engine category: decode-pipeline and graphics engine types
        // are kept apart rather than merged into one max.
        var readings = ReadGpuCounters();
        double videoDecode = 0, graphics = 0, machineGpu = 0;
        bool perApp = false;
        if (readings != null)
        {
            // Per application only if one of DORDEDOR's processes has a GPU instance; otherwise fall
            // through to system-wide figures rather than show 0.
            perApp = readings.Any(r => PerfMath.TryParseGpuInstancePid(r.Instance, out int p) && seenPids.Contains(p));
            IReadOnlySet<int>? scope = perApp ? seenPids : null;
            (videoDecode, graphics) = PerfMath.GpuUtilizationSplit(readings, scope);
            // The machine GPU figure is the system-wide busiest engine type, whatever the scope
            // chosen above.
            machineGpu = PerfMath.GpuUtilization(readings, null);
        }

        return new AppPerfSample(
            Math.Clamp(cpuSum, 0, 100), memSum, videoDecode, graphics, perApp, mpvs.Count,
            SampleMachineCpu(), machineGpu);
    }

    /// <summary>
    /// System-wide GPU utilization (the max across engine types).
    /// </summary>
    public double SampleSystemGpu()
    {
        var readings = ReadGpuCounters();
        return readings == null ? 0 : PerfMath.GpuUtilization(readings, null);
    }

    /// <summary>
    /// System-wide CPU for the full-cost measurement. The first call primes the counter and
    /// returns 0; callers run it off the UI thread.
    /// </summary>
    public double SampleSystemCpu() => ReadProcessorUtility(ref _systemCpu);

    /// <summary>
    /// Whole-machine CPU for the performance view, on its own counter. Same primed-once,
    /// off-UI-thread semantics as SampleSystemCpu.
    /// </summary>
    public double SampleMachineCpu() => ReadProcessorUtility(ref _machineCpu);

    /// <summary>% Processor Utility, falling back to "% Processor Time" where it's absent
    /// (older builds): the first call constructs and primes the instance and reports 0.</summary>
    private static double ReadProcessorUtility(ref PerformanceCounter? counter)
    {
        try
        {
            if (counter == null)
            {
                try
                {
                    // Each counter reports the change since its previous NextValue, so the first
                    // reading carries no interval and is thrown away.
                    counter = new PerformanceCounter("Processor Information", "% Processor Utility", "_Total");
                    counter.NextValue();           // prime, discard warm-up reading
                    return 0;
                }
                catch
                {
                    // Older builds: Utility absent. Prime the fallback too, or its first
                    // reading would be the warm-up 0.
                    counter = new PerformanceCounter("Processor", "% Processor Time", "_Total");
                    counter.NextValue();
                    return 0;
                }
            }
            // Clamped because Processor Utility can read above 100.
            return Math.Clamp(counter.NextValue(), 0f, 100f);
        }
        catch { return 0; }
    }

    private readonly Dictionary<int, (TimeSpan t, long tick)> _prevCpu = new();
    private readonly Dictionary<string, PerformanceCounter> _gpuCounters = new();
    private readonly object _gpuLock = new();

    /// <summary>
    /// One reading per GPU engine instance. Counters of instances that have gone are disposed,
    /// and an instance that vanishes mid-sample is skipped. If the category itself can't be
    /// read, GPU sampling is turned off for good and null is returned.
    /// </summary>
    private List<(string Instance, double Percent)>? ReadGpuCounters()
    {
        if (_gpuUnavailable) return null;
        // The lock is only taken after the flag check, so once GPU sampling is off, callers skip
        // the lock entirely.
        lock (_gpuLock)
        {
            try
            {
                var names = new PerformanceCounterCategory("GPU Engine").GetInstanceNames();
                var readings = new List<(string, double)>(names.Length);
                var live = new HashSet<string>(names, StringComparer.OrdinalIgnoreCase);
                // Done before reading, so counters for departed instances are not kept alive
                // indefinitely.
                foreach (string dead in _gpuCounters.Keys.Where(n => !live.Contains(n)).ToList())
                {
                    _gpuCounters[dead].Dispose();
                    _gpuCounters.Remove(dead);
                }
                foreach (string inst in names)
                {
                    try
                    {
                        if (!_gpuCounters.TryGetValue(inst, out var counter))
                        {
                            counter = new PerformanceCounter("GPU Engine", "Utilization Percentage", inst, readOnly: true);
                            _gpuCounters[inst] = counter;
                        }
                        readings.Add((inst, counter.NextValue()));
                    }
                    catch
                    {
                        // This instance vanished mid-sample (normal churn); skip it and keep
                        // the rest.
                    }
                }
                return readings;
            }
            catch
            {
                // GPU counters may be absent, e.g. on VMs and minimal installs.
                _gpuUnavailable = true;
                return null;
            }
        }
    }

    public void Dispose()
    {
        lock (_gpuLock)
        {
            // Taken under the lock so a sample in progress is not reading counters as they are
            // disposed.
            foreach (var c in _gpuCounters.Values) c.Dispose();
            _gpuCounters.Clear();
        }
        _systemCpu?.Dispose();
        _systemCpu = null;
        _machineCpu?.Dispose();
        _machineCpu = null;
    }
}

/// <summary>
/// A process's memory footprint: the private working set, read through GetProcessMemoryInfo
/// with PROCESS_MEMORY_COUNTERS_EX2 on build 19041 and later, falling back to the working set.
/// </summary>
internal static class ProcessFootprint
{
    /// <summary>
    /// Decided once per process from the OS build number.
    /// </summary>
    private static readonly bool Ex2Supported = Environment.OSVersion.Version.Build >= 19041;

    public static long Of(System.Diagnostics.Process process)
    {
        if (Ex2Supported)
        {
            try
            {
                // cb has to hold the structure's size, so the API knows which version of the
                // structure it is filling.
                var c = new ProcessMemoryCountersEx2 { cb = (uint)Marshal.SizeOf<ProcessMemoryCountersEx2>() };
                // Use the private working set only when the call succeeded and reported one;
                // otherwise fall back to the working set below.
                if (GetProcessMemoryInfo(process.Handle, ref c, c.cb) && c.PrivateWorkingSetSize > 0)
                {
                    return (long)c.PrivateWorkingSetSize;
                }
            }
            catch { /* handle raced a process exit, or P/Invoke refused; fall through */ }
        }
        // The last resort is 0, meaning the process has already gone.
        try { return process.WorkingSet64; } catch { return 0; }
    }

    /// <summary>PROCESS_MEMORY_COUNTERS_EX2.</summary>
    // Field names are the native API's.
    private struct ProcessMemoryCountersEx2
    {
        public uint cb;
        public uint PageFaultCount;
        public nuint PeakWorkingSetSize;
        public nuint WorkingSetSize;
        public nuint QuotaPeakPagedPoolUsage;
        public nuint QuotaPagedPoolUsage;
        public nuint QuotaPeakNonPagedPoolUsage;
        public nuint QuotaNonPagedPoolUsage;
        public nuint PagefileUsage;
        public nuint PeakPagefileUsage;
        public nuint PrivateUsage;
        public nuint PrivateWorkingSetSize;
        public ulong SharedCommitUsage;
    }

    [DllImport("psapi.dll", SetLastError = true)]
    private static extern bool GetProcessMemoryInfo(
        IntPtr process, ref ProcessMemoryCountersEx2 counters, uint size);
}
