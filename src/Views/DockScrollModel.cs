namespace DORDEDOR.Views;

/// <summary>
/// The scroll physics of a strip, ticked at a fixed 120 Hz by its owner: a held chevron runs at
/// a steady velocity, a page or a wheel notch glides to a target offset, and the offset never
/// leaves 0..MaxOffset. Pure state, so the rules can be tested without WPF.
/// </summary>
public sealed class DockScrollModel
{
    private const double TickSeconds = 1.0 / 120;
    private const double ChevronVelocity = 850;

    // Per tick, the velocity closes this share of its gap to the target velocity, and a page
    // glide covers this share of the distance left.
    private const double VelocityEase = 0.18;
    private const double PageEase = 0.2;

    // Below this speed a coasting strip stops; within this distance a glide lands.
    private const double RestVelocity = 5;
    private const double LandingDistance = 0.5;

    private const double WheelNotchDistance = 120;

    private double _pageTarget;

    /// <summary>The scroll offset, 0..<see cref="MaxOffset"/>.</summary>
    public double Offset { get; private set; }

    /// <summary>The largest offset the content allows.</summary>
    public double MaxOffset { get; private set; }

    /// <summary>Units per second, positive toward larger offsets.</summary>
    public double Velocity { get; private set; }

    /// <summary>The velocity a held chevron asks for; 0 when none is held.</summary>
    public double TargetVelocity { get; private set; }

    /// <summary>Whether ticks still change anything.</summary>
    public bool IsMoving { get; private set; }

    /// <summary>Whether a page (or wheel) glide owns the motion.</summary>
    public bool IsPaging { get; private set; }

    /// <summary>Sets the bound, pulling the offset and any glide target inside it.</summary>
    public void SetMaxOffset(double maxOffset)
    {
        MaxOffset = Math.Max(0, maxOffset);
        Offset = Math.Min(Offset, MaxOffset);
        _pageTarget = Math.Min(_pageTarget, MaxOffset);
    }

    /// <summary>Jumps to an offset and stops every motion.</summary>
    public void SetOffset(double offset)
    {
        Offset = Clamp(offset);
        Velocity = TargetVelocity = 0;
        IsPaging = IsMoving = false;
    }

    /// <summary>A chevron is held: run toward <paramref name="direction"/> (+1 = larger offsets).</summary>
    public void BeginChevron(int direction)
    {
        IsPaging = false;
        TargetVelocity = Math.Sign(direction) * ChevronVelocity;
        IsMoving = TargetVelocity != 0 || Velocity != 0;
    }

    /// <summary>The chevron is let go: the strip coasts to a stop.</summary>
    public void EndChevron() => TargetVelocity = 0;

    /// <summary>Glides by <paramref name="distance"/>, on from the target of a glide still running.</summary>
    public void PageBy(double distance)
    {
        _pageTarget = Clamp((IsPaging ? _pageTarget : Offset) + distance);
        TargetVelocity = 0;
        IsPaging = _pageTarget != Offset;
        IsMoving = IsPaging || Velocity != 0;
    }

    /// <summary>Wheel notches; positive notches move toward larger offsets.</summary>
    public void WheelNotch(double notches) => PageBy(notches * WheelNotchDistance);

    /// <summary>One 120 Hz step.</summary>
    public void Tick()
    {
        if (IsPaging)
        {
            var remaining = _pageTarget - Offset;
            if (Math.Abs(remaining) <= LandingDistance)
            {
                Offset = _pageTarget;
                Velocity = 0;
                IsPaging = false;
            }
            else
            {
                Velocity = remaining * PageEase / TickSeconds;
                Offset += Velocity * TickSeconds;
            }
        }
        else
        {
            Velocity += (TargetVelocity - Velocity) * VelocityEase;
            if (TargetVelocity == 0 && Math.Abs(Velocity) < RestVelocity) Velocity = 0;
            Offset += Velocity * TickSeconds;
        }

        // Reaching either end stops the run: the chevron's target is dropped too, so its owner
        // re-arms it only once the strip can move that way again.
        if (Offset <= 0 || Offset >= MaxOffset)
        {
            Offset = Clamp(Offset);
            if (!IsPaging) Velocity = TargetVelocity = 0;
        }
        IsMoving = IsPaging || Velocity != 0 || TargetVelocity != 0;
    }

    private double Clamp(double offset) => Math.Clamp(offset, 0, MaxOffset);
}
