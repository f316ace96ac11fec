/*
 * Tests EditRenderTracker, which runs at most one render per edit id at a time, keeps its progress
 * and error as an EditRenderState, and raises Changed with the id.
 */
using DORDEDOR.Models;

namespace DORDEDOR.Tests;

public class EditRenderTrackerTests
{
    [Fact]
    public async Task A_second_run_for_the_same_edit_joins_the_first()
    {
        var tracker = new EditRenderTracker();
        var release = new TaskCompletionSource();
        int renders = 0;
        // Reports half progress and then waits on release, so the run is still in flight when the
        // second call arrives.
        Task Render(IProgress<double> progress)
        {
            renders++;
            progress.Report(0.5);
            return release.Task;
        }

        var first = tracker.RunAsync("e1", Render);
        var second = tracker.RunAsync("e1", Render);

        // The second call gets the same task back and does not call Render again.
        Assert.Same(first, second);
        Assert.Equal(1, renders);
        Assert.Equal(new EditRenderState(0.5, null), tracker.State("e1"));
        release.SetResult();
        await second;
        // Once the render finishes, the state reads 0 progress and no error.
        Assert.Equal(new EditRenderState(0, null), tracker.State("e1"));
    }

    [Fact]
    public async Task A_failed_render_keeps_its_error_and_a_new_run_starts_afresh()
    {
        var tracker = new EditRenderTracker();
        var changes = new List<string>();
        tracker.Changed += changes.Add;

        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            tracker.RunAsync("e1", _ => throw new InvalidOperationException("ffmpeg failed")));
        Assert.Equal("ffmpeg failed", tracker.State("e1").Error);
        // The failing run raises Changed twice for the same id.
        Assert.Equal(new[] { "e1", "e1" }, changes);

        await tracker.RunAsync("e1", _ => Task.CompletedTask);
        // A new successful run clears the stored error.
        Assert.Null(tracker.State("e1").Error);
    }
}
