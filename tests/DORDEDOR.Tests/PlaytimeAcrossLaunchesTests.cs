using System.Text.Json;
using DORDEDOR.Auth;
using DORDEDOR.Services;

namespace DORDEDOR.Tests;

// In the stand-in's collection, so the analytics the calls send stay on this machine.
[Collection("StandIn")]
public class PlaytimeAcrossLaunchesTests
{
    [Fact]
    public void Play_open_at_quit_is_kept_and_sent_by_the_next_launch_once()
    {
        AnalyticsService.LoopPlayedOnDisplay("quit-loop", "Quit loop", true, "all", "dock_preview", 1, null, "quit-display");
        Thread.Sleep(1100);
        AnalyticsService.NotePlaytimeQuit();

        var pending = JsonSerializer.Deserialize<List<PlaytimeFlush>>(Preferences.Get("playtimePendingFlushes")!)!;
        Assert.Contains(pending, f => f.LoopId == "quit-loop" && f.Displays == 1 && f.PlaySeconds >= 1);

        AnalyticsService.SendPendingPlaytimeFromLastRun();
        Assert.Null(Preferences.Get("playtimePendingFlushes"));
    }
}
