/*
 * Shows the subscription confirmation card over a full-screen scrim and lets callers move it
 * between phases. Open reuses a loaded window, stores the wallpaper name and three callbacks on
 * it, then renders the Confirming phase. Show rebuilds the card's contents from
 * SubscribeConfirmation.Card and records the phase. OnPrimary and OnSecondary read that phase to
 * choose which callback, if any, runs after the card closes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DORDEDOR.Services;

namespace DORDEDOR.Views;

/// <summary>The subscription confirmation card, shown over a dimmed backdrop; its copy comes from
/// SubscribeConfirmation.</summary>
public sealed class DockSubscribedWindow : DockSurfaceWindow
{
    static DockSubscribedWindow _current;

    readonly StackPanel _body;
    SubscribePhase _phase;
    string _wallpaperName;
    Action _checkAgain;
    Action _setWallpaper;
    Action _browse;

    /// <summary>One confirmation at a time: reopening reuses the open panel and restarts at Confirming.</summary>
    public static DockSubscribedWindow Open(string wallpaperName, Action checkAgain, Action setWallpaper, Action browse)
    {
        // One StackPanel is both wrapped by Backdrop for the base content and kept as _body, so
        // Show refills the same panel inside the glass card.
        var window = ShowSingle(ref _current, () => new DockSubscribedWindow(new StackPanel()));
        // These are set after ShowSingle, so a reused window takes the newest name and callbacks
        // in place of the old ones.
        window._wallpaperName = wallpaperName;
        window._checkAgain = checkAgain;
        window._setWallpaper = setWallpaper;
        window._browse = browse;
        window.Show(SubscribePhase.Confirming);
        return window;
    }

    private DockSubscribedWindow(StackPanel body) : base(Backdrop(body), coversScreen: true)
    {
        Title = "DORDEDOR";
        _body = body;
    }

    public void Show(SubscribePhase phase)
    {
        _phase = phase;
        var card = SubscribeConfirmation.Card(phase, _wallpaperName);
        // Clearing first makes repeated Show calls safe; each call rebuilds the wordmark, title,
        // optional line, benefits, progress bar and buttons from scratch.
        _body.Children.Clear();

        _body.Children.Add(new TextBlock
        {
            Text = "DORDEDOR", Style = FindStyle("BvcWordmark"), FontSize = 26,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 16),
        });
        _body.Children.Add(Text(card.Title, "BvcTitleFontMedium", 19, "BvcTextStrongBrush"));
        if (card.Line is { } line)
        {
            var lineText = Text(line, "BvcBodyFont", 13, "BvcMutedBrush");
            lineText.Margin = new Thickness(0, 8, 0, 0);
            _body.Children.Add(lineText);
        }

        // Only the count of card.Benefits is checked; the rows themselves come from
        // PaywallBenefitList.Fill.
        if (card.Benefits.Count > 0)
        {
            var list = new StackPanel { Margin = new Thickness(0, 22, 0, 0) };
            PaywallBenefitList.Fill(list);
            _body.Children.Add(list);
        }

        if (phase == SubscribePhase.Confirming)
            _body.Children.Add(new ProgressBar
            {
                IsIndeterminate = true, Width = 120, Height = 3, BorderThickness = new Thickness(0),
                Background = Brushes.Transparent,
                Foreground = TryFindResource("BvcSkyBrush") as Brush ?? Brushes.DeepSkyBlue,
                Margin = new Thickness(0, 18, 0, 0),
            });

        if (card.Primary is { } primary)
        {
            var button = new Button
            {
                Style = FindStyle("BvcCtaButton"), HorizontalAlignment = HorizontalAlignment.Stretch,
                Padding = new Thickness(12, 13, 12, 13), Margin = new Thickness(0, 22, 0, 0),
                Content = new TextBlock { Text = primary, FontSize = 14, TextTrimming = TextTrimming.CharacterEllipsis },
            };
            button.Click += (_, _) => OnPrimary();
            _body.Children.Add(button);
        }
        if (card.Secondary is { } secondary)
        {
            var button = new Button
            {
                Background = Brushes.Transparent, BorderThickness = new Thickness(0),
                Foreground = TryFindResource("BvcMuted2Brush") as Brush ?? Brushes.Gray,
                Cursor = Cursors.Hand, HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 12, 0, 0),
                Content = new TextBlock { Text = secondary, FontSize = 12 },
            };
            button.Click += (_, _) => OnSecondary();
            _body.Children.Add(button);
        }
    }

    void OnPrimary()
    {
        // Delayed: the primary checks again and keeps the card open; otherwise set the named wallpaper,
        // or browse when there is none.
        if (_phase == SubscribePhase.Delayed) { _checkAgain?.Invoke(); return; }
        // The named wallpaper wins: with a name, setWallpaper runs; with a null name, browse runs.
        // The callback is captured first and invoked after Close, so it runs once this card is
        // gone.
        var next = _wallpaperName is not null ? _setWallpaper : _browse;
        Close();
        next?.Invoke();
    }

    void OnSecondary()
    {
        // Only the active phase's secondary browses.
        var next = _phase == SubscribePhase.Active ? _browse : null;
        // The card closes in every phase, and outside Active next is null, so the secondary button
        // only dismisses.
        Close();
        next?.Invoke();
    }

    /// <summary>
    /// Clearing the slot makes the next Open create a new window rather than activate this closed
    /// one.
    /// </summary>
    protected override void OnSurfaceClosed() => _current = null;

    // A glass panel pinned in the middle over a scrim — this surface covers whatever is behind,
    // so it carries its own backdrop.
    static UIElement Backdrop(StackPanel body)
    {
        var panel = new Border
        {
            Width = 360, Padding = new Thickness(32), HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Style = FindStyle("BvcGlassPanel"),
            Child = body,
        };
        // An alpha of 166 out of 255 gives a black scrim about 65% opaque over whatever lies
        // behind.
        return new Grid { Background = new SolidColorBrush(Color.FromArgb(166, 0, 0, 0)), Children = { panel } };
    }

    /// <summary>
    /// Returns null when there is no application or no such key, which leaves the element on its
    /// default style.
    /// </summary>
    static Style FindStyle(string key) => Application.Current?.TryFindResource(key) as Style;

    /// <summary>
    /// Missing resources fall back to DockFonts.Body and white. Text wraps and is centred to suit
    /// the fixed 360-wide panel.
    /// </summary>
    TextBlock Text(string text, string fontKey, double size, string brushKey) => new()
    {
        Text = text, FontFamily = TryFindResource(fontKey) as FontFamily ?? DockFonts.Body, FontSize = size,
        Foreground = TryFindResource(brushKey) as Brush ?? Brushes.White,
        TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center,
    };
}
