using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace DORDEDOR.Views;

/// <summary>
/// The ending after a wallpaper is set: the action row fades, then the whole card swells a little
/// and dissolves, and the caller's continuation runs. Everything it animated is put back
/// afterwards, so the hidden window opens again as it was.
/// </summary>
public sealed class DockSetEnding
{
    private static readonly Duration RowFade = new(TimeSpan.FromMilliseconds(200));
    private static readonly Duration Dissolve = new(TimeSpan.FromMilliseconds(450));
    private const double Swell = 1.04;

    private UIElement? _row;
    private UIElement? _composition;
    private Transform? _compositionTransform;
    private ScaleTransform? _scale;

    /// <summary>Whether the ending is playing.</summary>
    public bool Active { get; private set; }

    /// <summary>
    /// Plays the ending from the primary capsule: its row and the window's whole composition
    /// animate, then <paramref name="onDone"/> runs.
    /// </summary>
    public void Play(Border capsule, Action onDone)
    {
        Cancel();
        _row = VisualTreeHelper.GetParent(capsule) as UIElement ?? capsule;
        _composition = Window.GetWindow(capsule)?.Content as UIElement ?? _row;
        _compositionTransform = _composition.RenderTransform;
        _scale = new ScaleTransform(1, 1);
        _composition.RenderTransformOrigin = new Point(0.5, 0.5);
        _composition.RenderTransform = _scale;
        Active = true;

        _row.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, RowFade));
        var begin = RowFade.TimeSpan;
        var ease = new QuadraticEase { EasingMode = EasingMode.EaseOut };
        _scale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(Swell, Dissolve) { BeginTime = begin, EasingFunction = ease });
        _scale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(Swell, Dissolve) { BeginTime = begin, EasingFunction = ease });
        var fade = new DoubleAnimation(0, Dissolve) { BeginTime = begin };
        var scale = _scale;
        fade.Completed += (_, _) =>
        {
            // A Cancel or a newer Play since then owns the elements now.
            if (!Active || !ReferenceEquals(scale, _scale)) return;
            Cancel();
            onDone();
        };
        _composition.BeginAnimation(UIElement.OpacityProperty, fade);
    }

    /// <summary>Stops a playing ending without its continuation and puts everything back.</summary>
    public void Cancel()
    {
        if (!Active) return;
        Active = false;
        _row?.BeginAnimation(UIElement.OpacityProperty, null);
        if (_composition is not null)
        {
            _composition.BeginAnimation(UIElement.OpacityProperty, null);
            _composition.RenderTransform = _compositionTransform;
        }
        _row = _composition = null;
        _scale = null;
    }
}
