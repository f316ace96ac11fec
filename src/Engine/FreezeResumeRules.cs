namespace DORDEDOR.Engine;

/// <summary>
/// Decides whether unfreezing a display should actually start playback.
/// </summary>
public static class FreezeResumeRules
{
    /// <summary>
    /// true → ResumeOne / ResumeAll may start playback.
    /// Any active hold (occlusion, a system pause, or the user's pause) keeps
    /// playback stopped.
    /// </summary>
    public static bool ShouldResumeOnUnfreeze(bool occlusionPaused, bool hasSystemPause, bool isPaused)
        => !occlusionPaused && !hasSystemPause && !isPaused;
}
