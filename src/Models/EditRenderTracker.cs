namespace DORDEDOR.Models;

/// <summary>
/// Runs at most one render per edit id at a time and keeps each render's state, so every surface
/// that shows an edit sees the same progress.
/// </summary>
public sealed class EditRenderTracker
{
    private static readonly EditRenderState Idle = new(0, null);

    private readonly object _gate = new();
    private readonly Dictionary<string, Task> _running = new();
    private readonly Dictionary<string, EditRenderState> _states = new();

    /// <summary>Raised with the edit id whenever that edit's state changes, on the thread that changed it.</summary>
    public event Action<string>? Changed;

    /// <summary>The edit's current state; idle when it never rendered or its last render succeeded.</summary>
    public EditRenderState State(string editId)
    {
        lock (_gate) return _states.TryGetValue(editId, out var state) ? state : Idle;
    }

    /// <summary>
    /// Starts <paramref name="render"/> for the edit, or joins the render already running for it.
    /// The task ends as the render does, failure included.
    /// </summary>
    public Task RunAsync(string editId, Func<IProgress<double>, Task> render)
    {
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_gate)
        {
            if (_running.TryGetValue(editId, out var running)) return running;
            _running[editId] = done.Task;
            _states[editId] = new EditRenderState(0, null);
        }
        Changed?.Invoke(editId);
        _ = RenderAsync(editId, render, done);
        return done.Task;
    }

    private async Task RenderAsync(string editId, Func<IProgress<double>, Task> render, TaskCompletionSource done)
    {
        Exception? failure = null;
        try { await render(new Reporter(this, editId)); }
        catch (Exception ex) { failure = ex; }
        lock (_gate)
        {
            _running.Remove(editId);
            if (failure is null) _states.Remove(editId);
            else _states[editId] = new EditRenderState(_states[editId].Progress, failure.Message);
        }
        // Completed before listeners run, so a throwing listener can't leave the callers waiting.
        if (failure is null) done.SetResult();
        else done.SetException(failure);
        Changed?.Invoke(editId);
    }

    private void Report(string editId, double progress)
    {
        lock (_gate)
        {
            // A late report after the render ended must not bring its state back.
            if (!_running.ContainsKey(editId)) return;
            _states[editId] = new EditRenderState(Math.Clamp(progress, 0, 1), null);
        }
        Changed?.Invoke(editId);
    }

    private sealed class Reporter(EditRenderTracker owner, string editId) : IProgress<double>
    {
        public void Report(double value) => owner.Report(editId, value);
    }
}
