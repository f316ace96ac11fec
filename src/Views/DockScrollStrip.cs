using System.Windows.Controls;
using System.Windows.Media;

namespace DORDEDOR.Views;

/// <summary>
/// A card strip that the chevrons drive: its items sit on <see cref="Content"/>, which slides under
/// the strip's clip by the offset of <see cref="Scroll"/>. The strips differ only in their page.
/// </summary>
public abstract class DockScrollStrip : Canvas, IDockScrollTarget
{
    private readonly TranslateTransform _shift = new();
    private readonly Action _run;

    protected DockScrollStrip(double width, double height)
    {
        Width = width;
        Height = height;
        ClipToBounds = true;
        Background = Brushes.Transparent;
        Content.RenderTransform = _shift;
        Children.Add(Content);
        _run = Drive(Scroll, Apply);
    }

    /// <inheritdoc/>
    public event Action? ScrollChanged;

    /// <summary>The items, laid out from 0 along the strip.</summary>
    protected Canvas Content { get; } = new();

    /// <summary>The strip's scroll physics; <see cref="Apply"/> shows a change made here.</summary>
    protected DockScrollModel Scroll { get; } = new();

    /// <inheritdoc/>
    public bool CanScroll(int direction) =>
        DockScrollAffordances.CanScroll(direction, Scroll.Offset, Scroll.MaxOffset);

    /// <inheritdoc/>
    public void HoldScroll(int direction)
    {
        Scroll.BeginChevron(direction);
        _run();
    }

    /// <inheritdoc/>
    public void ReleaseScroll() => Scroll.EndChevron();

    /// <inheritdoc/>
    public void PageScroll(int direction)
    {
        Scroll.PageBy(PageDistance(direction));
        _run();
    }

    /// <summary>The signed distance one page moves in <paramref name="direction"/>.</summary>
    protected abstract double PageDistance(int direction);

    /// <summary>Slides the items to the offset and tells the chevrons.</summary>
    protected void Apply()
    {
        _shift.X = -Scroll.Offset;
        ScrollChanged?.Invoke();
    }

    /// <summary>
    /// The action that sets <paramref name="model"/> running. It steps the model at 120 Hz on the
    /// frame clock, calling <paramref name="apply"/> each frame, until the model comes to rest.
    /// </summary>
    private static Action Drive(DockScrollModel model, Action apply)
    {
        TimeSpan? lastFrame = null;
        double ticksDue = 0;
        bool running = false;

        void OnRendering(object? sender, EventArgs e)
        {
            // The frames' wall-clock time decides how many steps are due, whatever the frame rate.
            var now = ((RenderingEventArgs)e).RenderingTime;
            if (lastFrame is { } last) ticksDue += (now - last).TotalSeconds * 120;
            lastFrame = now;
            for (; ticksDue >= 1 && model.IsMoving; ticksDue--) model.Tick();
            apply();
            if (model.IsMoving) return;
            CompositionTarget.Rendering -= OnRendering;
            running = false;
            lastFrame = null;
            ticksDue = 0;
        }

        return () =>
        {
            if (running) return;
            running = true;
            CompositionTarget.Rendering += OnRendering;
        };
    }
}
