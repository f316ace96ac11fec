namespace DORDEDOR.Services;

/// <summary>One stretch during which a screen or game recorder ran, as reported to analytics.</summary>
public sealed record RecorderSession
{
    /// <summary>The recorder's process name.</summary>
    public string Process { get; init; } = "";

    /// <summary>How long the recorder ran, in seconds.</summary>
    public int DurationSeconds { get; init; }

    /// <summary>The access tier at the end: "paid", "trial", "free" or "unknown".</summary>
    public string Access { get; init; } = "";

    /// <summary>Whether the loops played during the session were free.</summary>
    public bool IsFree { get; init; }

    /// <summary>How many loops played during the session.</summary>
    public int LoopsSeen { get; init; }

    /// <summary>How many displays played a wallpaper during the session.</summary>
    public int Displays { get; init; }
}
