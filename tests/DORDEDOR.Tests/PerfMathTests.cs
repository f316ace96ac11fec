/*
 * Tests PerfMath, the arithmetic and text behind the tray's performance panel: the CPU share of
 * the whole machine, parsing and summing of GPU engine counters, full-cost deltas and display
 * formatting. GPU readings arrive as pairs of a counter instance name and a percentage, and the
 * pid set passed in limits which readings count, with null letting every reading count.
 */
using DORDEDOR.Tray;

namespace DORDEDOR.Tests;

public class PerfMathTests
{
    /// <summary>
    /// CPU time is the difference between the two TimeSpans, divided by the elapsed time and the
    /// cores, so 400 ms over 1000 ms on 8 cores is 5%. Zero elapsed gives 0, a negative difference
    /// clamps to 0, and 5000 ms on 2 cores clamps to 100.
    /// </summary>
    [Theory]
    [InlineData(400, 1000, 8, 5.0)]
    [InlineData(400, 0, 8, 0.0)]
    [InlineData(-50, 1000, 1, 0.0)]
    [InlineData(5000, 1000, 2, 100.0)]
    public void Cpu_share_is_of_the_whole_machine_and_clamped(int cpuMs, long elapsedMs, int cores, double expected)
        => Assert.Equal(expected, PerfMath.CpuPercentOfMachine(TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(10) + TimeSpan.FromMilliseconds(cpuMs), elapsedMs, cores), 9);

    /// <summary>
    /// The pid must follow pid_ at the start of the name, in either case, and be non-negative;
    /// pid_-1 and a pid later in the name both fail and leave 0.
    /// </summary>
    [Theory]
    [InlineData("pid_1234_luid_0x0000_0x0000C3A2_phys_0_eng_0_engtype_3D", true, 1234)]
    [InlineData("PID_42", true, 42)]
    [InlineData("pid_-1_luid_x", false, 0)]
    [InlineData("luid_pid_7_engtype_3D", false, 0)]
    public void Gpu_instance_names_carry_the_pid(string instance, bool parses, int pid)
    {
        Assert.Equal(parses, PerfMath.TryParseGpuInstancePid(instance, out var parsed));
        Assert.Equal(pid, parsed);
    }

    private static readonly (string, double)[] Readings =
    {
        ("pid_10_luid_a_engtype_3D", 30),
        ("pid_10_luid_b_engtype_3D", 25),
        ("pid_10_luid_a_engtype_VideoDecode", 40),
        ("pid_20_luid_a_engtype_3D", 50),
        ("pid_20_luid_a_engtype_CopyEngine", 5),
        ("weird_engtype_VideoProcessing", 10),
    };

    /// <summary>
    /// For pid 10 the two 3D readings sum to 55, above its decode of 40. With no scope the 3D
    /// readings sum to 105, shown as 100, and the decode figure of 50 matches VideoDecode 40 plus
    /// VideoProcessing 10. Pid 99 has no readings and gives zeros.
    /// </summary>
    [Theory]
    [InlineData("10", 55, 40, 55)]
    [InlineData("99", 0, 0, 0)]
    [InlineData(null, 100, 50, 100)]
    public void Gpu_load_is_the_busiest_engine_type_and_decode_is_kept_apart(
        string? pids, double busiest, double decode, double graphics)
    {
        var scope = pids?.Split(',').Select(int.Parse).ToHashSet();

        Assert.Equal(busiest, PerfMath.GpuUtilization(Readings, scope));
        Assert.Equal((decode, graphics), PerfMath.GpuUtilizationSplit(Readings, scope));
    }

    /// <summary>
    /// 15 minus 2.5 gives 12.5 for the first delta, and 3 minus 8 would be -5, which clamps to 0.
    /// </summary>
    [Fact]
    public void Full_cost_is_playback_minus_frozen_and_never_negative()
        => Assert.Equal((12.5, 0.0), PerfMath.FullCostDeltas(15, 2.5, 3, 8));

    /// <summary>
    /// 53,687,091 bytes is 1024³/20, about 0.05 GB, shown with two decimals; 107,374,183 reaches
    /// 0.1 GB and shows one.
    /// </summary>
    [Theory]
    [InlineData(53_687_091L, "0.05 GB")]
    [InlineData(107_374_183L, "0.1 GB")]
    public void Memory_shows_two_decimals_below_a_tenth_of_a_gigabyte(long bytes, string expected)
        => Assert.Equal(expected, PerfMath.FormatMemory(bytes));

    [Fact]
    public void Panel_lines_read_cpu_to_a_tenth_and_gpu_whole()
    {
        // CPU 3.44 rounds to 3.4 and GPU 11.6 to 12, and a GPU of 0.2 shows as 0.
        Assert.Equal("FULL COST  3.4% CPU · 12% GPU", PerfMath.FormatFullCost(3.44, 11.6));
        Assert.Equal("Machine  0.0% CPU · 0% GPU", PerfMath.FormatMachineLine(0, 0.2));
    }

    /// <summary>
    /// Per-app scope names DORDEDOR plus the mpv count; otherwise the caption reads system-wide.
    /// </summary>
    [Theory]
    [InlineData(true, 1, "DORDEDOR + 1 mpv")]
    [InlineData(true, 3, "DORDEDOR + 3 mpv")]
    [InlineData(false, 3, "system-wide")]
    public void Gpu_caption_names_the_scope(bool perApp, int mpvs, string expected)
        => Assert.Equal(expected, PerfMath.GpuScopeCaption(perApp, mpvs));
}
