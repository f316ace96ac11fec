using System.Text.Json;
using DORDEDOR.Auth;
using DORDEDOR.Services;

namespace DORDEDOR.Tests;

// In the stand-in's collection: the analytics sends of this path go to it.
[Collection("StandIn")]
public class PlaytimeQuitTests
{
    [Fact]
    public async Task Play_open_at_quit_is_kept_once_and_sent_at_the_next_launch()
    {
        AnalyticsService.LoopPlayedOnDisplay("quit-loop", "Quit Loop", true, "all", "dock", 1, null, "quit-display");
        await Task.Delay(1100);
        // The tray's Quit notes the quit, and OnExit notes it again.
        AnalyticsService.NotePlaytimeQuit();
        AnalyticsService.NotePlaytimeQuit();
        var kept = JsonSerializer.Deserialize<List<PlaytimeFlush>>(Preferences.Get("playtimePendingFlushes")!)!;
        Assert.True(Assert.Single(kept, f => f.LoopId == "quit-loop").PlaySeconds >= 1);

        AnalyticsService.SendPendingPlaytimeFromLastRun();
        Assert.Null(Preferences.Get("playtimePendingFlushes"));
    }
}
