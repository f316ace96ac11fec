using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;


namespace DORDEDOR.Views;

/// <summary>
/// THE ACTIONS ROW — outlined circular step buttons plus a rounded-rect primary
/// capsule to the right, flex-start, with an optional pink buy ghost before the primary.
/// Rebuilt in place on every <see cref="Render"/> so the primary capsule can switch state.
/// </summary>
public sealed class DockPreviewActionRow : StackPanel
{
    // Segoe MDL2 Assets glyphs.
    private const string AdjustGlyph = "\uE9E9";
    internal const string PlaylistGlyph = "\uE8FD";
    internal const string DeleteGlyph = "\uE74D";
    private const string DisplaysGlyph = "\uE7F4";
    internal const double Spacing = 8;

    private bool _isFavourite;
    private bool _adjustOpen;
    private TextBlock? _primaryText;
    private IReadOnlyList<DockPreviewCircle> _circles = Array.Empty<DockPreviewCircle>();

    public DockPreviewActionRow()
    {
        Orientation = System.Windows.Controls.Orientation.Horizontal;
        HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        VerticalAlignment = System.Windows.VerticalAlignment.Top;
    }

    /// <summary>A circle's button was clicked.</summary>
    public event Action<DockPreviewCircle>? CirclePicked;

    /// <summary>The primary capsule was clicked.</summary>
    public event Action? PrimaryPicked;

    /// <summary>The "BUY THIS WALLPAPER" ghost was clicked.</summary>
    public event Action? BuyPicked;

    /// <summary>
    /// Retargets the primary capsule's label in place, moving no circle.
    /// </summary>
    public void SetPrimaryLabel(string label)
    {
        if (_primaryText is not null)
            _primaryText.Text = label;
    }

    /// <summary>
    /// Replaces the current primary capsule with a filled brand-gradient capsule that has an
    /// empty label and no trailing arrow, keeping its margin. The new capsule swallows clicks.
    /// Returns the new capsule, or null when there is no primary capsule.
    /// </summary>
    public Border? PrimaryCapsuleForEnding()
    {
        // The primary's TextBlock is its Border's child, so the parent finds the capsule to swap;
        // null before the first Render.
        if (_primaryText?.Parent is not Border old) return null;
        int i = Children.IndexOf(old);
        var fresh = BuildCapsule(string.Empty, DockPreviewPrimaryStyle.BrandGradient, false);
        fresh.Margin = old.Margin;
        fresh.MouseLeftButtonUp += (_, e) => e.Handled = true; // inert while the slide runs
        // Remove then insert at the same index so the capsule keeps its place after the circles
        // and any ghost.
        Children.RemoveAt(i);
        Children.Insert(i, fresh);
        // Later SetPrimaryLabel calls now retarget the fresh capsule, not the detached one.
        _primaryText = (TextBlock)fresh.Child;
        return fresh;
    }

    /// <summary>
    /// Width of the row as built by the last <see cref="Render"/>: the circles plus one
    /// 220-wide capsule, and 228 more when the buy ghost is shown.
    /// </summary>
    public double RowWidth { get; private set; }

    /// <summary>Centre of a circle's button inside the row; the first slot when the circle is absent.</summary>
    public Point CircleCentre(DockPreviewCircle circle)
    {
        int i = -1;
        for (int k = 0; k < _circles.Count; k++)
            if (_circles[k] == circle) { i = k; break; }
        // A circle's slot is 44 wide plus the 8 gap, so slot i is centred at i * 52 + 22; the
        // third circle (i = 2) sits at x = 126, y = 22.
        return new Point(i < 0 ? 22 : i * 52 + 22, 22);
    }

    public void Render(
        DockPreviewActionPlan plan, bool isFavourite, bool adjustOpen)
    {
        // Stored before the circles are built: BuildCircle reads _isFavourite, and CircleCentre
        // reads _circles.
        _circles = plan.Circles;
        _isFavourite = isFavourite;
        _adjustOpen = adjustOpen;
        // Every child is rebuilt, so old click handlers go with the old elements and none are left
        // behind.
        Children.Clear();
        foreach (var c in plan.Circles) Children.Add(BuildCircle(c));

        if (plan.GhostLabel is { } ghost)
        {
            var g = BuildCapsule(ghost, DockPreviewPrimaryStyle.PinkGhost, false);
            g.MouseLeftButtonUp += (_, e) => { e.Handled = true; BuyPicked?.Invoke(); };
            g.ToolTip = plan.GhostTooltip;
            Children.Add(g);
        }
        var primary = BuildCapsule(plan.PrimaryLabel, plan.PrimaryStyle, plan.PrimaryCarriesArrow);
        // Marking the click handled keeps it from bubbling to the panel or window under the row.
        primary.MouseLeftButtonUp += (_, e) => { e.Handled = true; PrimaryPicked?.Invoke(); };
        Children.Add(primary);
        // Kept so SetPrimaryLabel and PrimaryCapsuleForEnding can find the capsule without
        // rebuilding.
        _primaryText = (TextBlock)primary.Child;

        // Margins are set after all children exist so only the last one, the primary, drops the
        // trailing gap.
        for (int i = 0; i < Children.Count; i++)
            if (Children[i] is FrameworkElement fe)
                fe.Margin = new Thickness(0, 0, i == Children.Count - 1 ? 0 : Spacing, 0);

        // One caption is the primary; the ghost adds a second 220 capsule plus its 8 gap, hence
        // 228 per extra caption.
        int captions = plan.GhostLabel is null ? 1 : 2;
        RowWidth = DockPreviewLayout.ActionRowWidth(plan.Circles.Count, 220) + (captions - 1) * 228;
    }

    // =================================================================================
    // Construction.
    // =================================================================================

    private Border BuildCircle(DockPreviewCircle circle)
    {
        TextBlock text = circle switch
        {
            // Heart: outline when not a favourite, filled pink when it is.
            DockPreviewCircle.Favourite => Glyph(
                _isFavourite ? "♥" : "♡", 18,
                _isFavourite ? Resource<Brush>("IxnotroPinkBrush") ?? Brushes.DeepPink : TextBrush(), false),
            DockPreviewCircle.Playlist =>
                Glyph(PlaylistGlyph, 14, TextBrush(), true),
            DockPreviewCircle.Displays =>
                Glyph(DisplaysGlyph, 14, TextBrush(), true),
            _ => Glyph(AdjustGlyph, 15, TextBrush(), true),
        };
        var circleButton = new Border
        {
            Width = 44, Height = 44, CornerRadius = new CornerRadius(22),
            Background = Resource<Brush>("IxnotroBgPanelBrush") ?? new SolidColorBrush(Color.FromArgb(0xBD, 0x0A, 0x0F, 0x14)),
            BorderThickness = new Thickness(1),
            BorderBrush = Resource<Brush>("IxnotroLineBrush") ?? new SolidColorBrush(Color.FromArgb(0x1A, 0xFF, 0xFF, 0xFF)),
            Cursor = Cursors.Hand,
            Child = text,
        };
        circleButton.MouseLeftButtonUp += (_, e) => { e.Handled = true; CirclePicked?.Invoke(circle); };
        return circleButton;
    }

    /// <summary>
    /// The rounded-rect capsule (border-radius 22px). Brand-gradient fill, the full
    /// gradient resource, or a pink ghost that tints on hover.
    /// </summary>
    private static Border BuildCapsule(string label, DockPreviewPrimaryStyle style, bool carriesArrow)
    {
        bool pink = style == DockPreviewPrimaryStyle.PinkGhost;
        // Each capsule gets its own brushes, so the hover swap on one never touches another.
        var ghostFill = new SolidColorBrush(Color.FromArgb(0x14, 0xF4, 0x3D, 0x9B));
        var ghostHover = new SolidColorBrush(Color.FromArgb(0x28, 0xF4, 0x3D, 0x9B));
        var ghostBorder = new SolidColorBrush(Color.FromArgb(0x40, 0xF4, 0x3D, 0x9B));
        var capsule = new Border
        {
            Width = 220, Height = 44, CornerRadius = new CornerRadius(22),
            Background = style switch
            {
                DockPreviewPrimaryStyle.BrandGradient => HorizontalGradient(),
                DockPreviewPrimaryStyle.FullGradient => Resource<Brush>("IxnotroGradientFull") ?? HorizontalGradient(),
                _ => ghostFill,
            },
            BorderThickness = new Thickness(pink ? 1 : 0),
            BorderBrush = pink ? ghostBorder : Brushes.Transparent,
            Cursor = Cursors.Hand,
        };
        if (pink)
        {
            // Only the ghost tints on hover; the gradient capsules keep their fill.
            capsule.MouseEnter += (_, _) => capsule.Background = ghostHover;
            capsule.MouseLeave += (_, _) => capsule.Background = ghostFill;
        }
        var text = new TextBlock
        {
            // Trailing arrow when the plan asks for it.
            Text = carriesArrow ? $"{label}  →" : label,
            FontFamily = Resource<FontFamily>("IxnotroTitleFontSemiBold") ?? new FontFamily("Segoe UI"),
            FontSize = 12, FontWeight = FontWeights.SemiBold,
            Foreground = pink ? Resource<Brush>("IxnotroPinkBrush") ?? Brushes.DeepPink : Brushes.White,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        capsule.Child = text;
        return capsule;
    }

    /// <summary>
    /// MDL2 glyphs use Segoe MDL2 Assets; the heart characters use Segoe UI Symbol.
    /// </summary>
    private static TextBlock Glyph(string text, double size, Brush foreground, bool mdl2) =>
        new()
        {
            Text = text, FontSize = size,
            FontFamily = mdl2 ? new FontFamily("Segoe MDL2 Assets") : new FontFamily("Segoe UI Symbol"),
            Foreground = foreground,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
        };

    private static Brush TextBrush() => Resource<Brush>("IxnotroTextBrush") ?? Brushes.White;

    private static Brush HorizontalGradient() => new LinearGradientBrush(
        ResourceColor("IxnotroSky", Color.FromRgb(0x0E, 0xA5, 0xE9)),
        ResourceColor("IxnotroViolet", Color.FromRgb(0xA7, 0x8B, 0xFA)),
        new System.Windows.Point(0, 0.5), new System.Windows.Point(1, 0.5));

    /// <summary>
    /// Returns null without a running Application or when the key is missing or of another type, so
    /// every caller supplies a fallback.
    /// </summary>
    private static T? Resource<T>(string key) where T : class =>
        Application.Current?.TryFindResource(key) as T;

    /// <summary>
    /// A resource under the key that is not a Color also falls back.
    /// </summary>
    private static Color ResourceColor(string key, Color fallback) =>
        Application.Current?.TryFindResource(key) is Color c ? c : fallback;
}
