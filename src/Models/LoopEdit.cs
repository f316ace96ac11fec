namespace DORDEDOR.Models;

/// <summary>
/// What an edit changes about the loop. It is derived from
/// <c>(LookId, Strength)</c> and never stored.
/// </summary>
public enum LoopEditKind
{
    /// <summary>A colour effect is applied.</summary>
    Color,
    /// <summary>A change in playback rate and nothing else.</summary>
    Speed,
}

/// <summary>
/// One user-made render: a source loop run through a colour filter at some
/// playback speed. This is the <em>recipe</em>, never the pixels.
/// </summary>
public sealed record LoopEdit(
    string Id,
    string SourceLoopId,
    double Speed,
    string LookId,
    double Strength,
    string Name,
    long CreatedAtMillis)
{
    // ───────────────────────────── derived — never stored ─────────────────────────────

    /// <summary>"1.0×" / "1.5×" / "0.25×": one or two decimals.</summary>
    public string SpeedLabel => $"{Speed:0.0#}×";

    /// <summary>The look this edit carries, resolved against the catalog.</summary>
    public Media.Look Look => Media.Look.Resolve(LookId);

    /// <summary>No colour effect.</summary>
    public bool IsColourFree => Media.LookEngine.IsColourFree(LookId, Strength);

    /// <summary>Exactly 1× playback.</summary>
    public bool IsSpeedNeutral => Math.Abs(Speed - 1.0) <= 1e-9;

    /// <summary>Neither changed — the edit recreates the original.</summary>
    public bool ChangesNothing => IsColourFree && IsSpeedNeutral;

    /// <summary>
    /// Any colour effect makes the edit a Color edit, even when the speed also changes; Speed is
    /// reported only when the edit carries no colour effect, and that includes 1× edits that change
    /// nothing.
    /// </summary>
    public LoopEditKind Kind => IsColourFree ? LoopEditKind.Speed
                              :                LoopEditKind.Color;
}
