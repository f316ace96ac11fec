namespace DORDEDOR.Services;

/// <summary>One finished run: the loop, its title, whether it was played at the free level,
/// how many displays it ran on, and the seconds played.</summary>
public sealed record PlaytimeFlush(string LoopId, string LoopTitle, bool IsFree, int Displays, int PlaySeconds);
