/*
 * Builds a dock tile as a WPF element tree and maps a bound DockTileItem onto which glyphs, badges
 * and background the tile shows. The constructor builds every child once, all hidden, and later
 * calls only toggle visibility, swap brushes and move transforms, so nothing is rebuilt when an
 * item changes. Bind and RefreshBadges run ApplyItemState, and ApplyThumbnail fills in artwork
 * that arrives later. Apply places and scales the tile on a parent Canvas from a DockTileFrame and
 * the dock edge, and shows the selection ring. Bind clears the ring, so Apply must run after Bind
 * for selection to show again.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace DORDEDOR.Views;

/// <summary>
/// A Grid holding two layers: a bitmap-cached tile layer and an uncached overlay layer that holds
/// only the live dot.
/// </summary>
public sealed class DockTileVisual : Grid
{
    /// <summary>
    /// Sizes in device-independent units at base size, before _scale is applied; StackInset also
    /// sets the bottom margin of the head glyphs.
    /// </summary>
    private const double CornerRadius = 8;
    private const double HeadGlyphExtent = 12.5;
    private const double HeadGlyphStroke = 1.5;
    private const double StackBarWidth = 10;
    private const double StackBarHeight = 3;
    private const double StackBarGap = 3;
    private const double StackInset = 6;

    private readonly Border _frame;
    private readonly Border _selectionRing;
    private readonly StackPanel _headBlock;
    private readonly Path _headPlus;
    private readonly StackPanel _headBars;
    private readonly TextBlock _headLabel;
    private readonly TextBlock _note;
    private readonly StackPanel _stackGlyph;
    private readonly Path _playGlyph;
    private readonly Canvas _lockGlyph;
    private readonly Border _freeBadge;
    private readonly Border _youBadge;
    private readonly Border _pickBadge;
    private readonly TextBlock _pickCheck;
    private readonly Ellipse _liveDot;
    private readonly double _baseWidth;
    private readonly double _baseHeight;
    /// <summary>
    /// Uniform scale for the whole tile; its centre is set to the top-left corner in the
    /// constructor.
    /// </summary>
    private readonly ScaleTransform _scale = new(1, 1);
    /// <summary>
    /// The live dot has its own scale and offset so that Apply can move and resize it apart from
    /// the tile.
    /// </summary>
    private readonly ScaleTransform _liveDotScale = new(1, 1);
    private readonly TranslateTransform _liveDotOffset = new(0, 0);
    /// <summary>
    /// The bitmap now painted on _frame, kept so that ApplyItemState can skip building a new brush
    /// when the reference has not changed.
    /// </summary>
    private BitmapImage? _paintedThumbnail;

    public DockTileVisual(double baseWidth, double baseHeight)
    {
        _baseWidth = baseWidth;
        _baseHeight = baseHeight;
        Width = baseWidth;
        Height = baseHeight;
        // Width and Height stay at base size and only the render transform changes the drawn size,
        // so layout never measures the tile again. With the origin at (0,0) the tile grows right
        // and down from the Canvas point set in Apply.
        RenderTransform = _scale;
        RenderTransformOrigin = new Point(0, 0);

        // The frame carries the panel fill or the thumbnail brush as its background, so artwork is
        // clipped to its rounded corners and sits under the rim gradient.
        _frame = new Border
        {
            CornerRadius = new CornerRadius(CornerRadius),
            BorderThickness = new Thickness(1),
            BorderBrush = RimBrush(),
            Background = PanelFill(),
            Effect = new DropShadowEffect
            {
                Color = Colors.Black,
                Opacity = 0.45,
                BlurRadius = 8,
                ShadowDepth = 4,
                Direction = 270
            }
        };

        _headPlus = new Path
        {
            Data = PlusGeometry(),
            Stroke = Resource("BvcMutedBrush", Color.FromArgb(163, 255, 255, 255)),
            StrokeThickness = HeadGlyphStroke,
            Width = HeadGlyphExtent,
            Height = HeadGlyphExtent,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, StackInset + 2)
        };

        _headLabel = new TextBlock
        {
            FontFamily = DockFonts.UiSemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            FontSize = 8,
            FontWeight = FontWeights.SemiBold,
            Foreground = Resource("BvcMutedBrush", Color.FromArgb(163, 255, 255, 255))
        };

        _headBars = BuildHeadBars();

        _note = new TextBlock
        {
            FontFamily = DockFonts.Body,
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(StackBarWidth, 0, StackBarWidth, 0),
            Foreground = Resource("BvcMutedBrush", Color.FromArgb(163, 255, 255, 255)),
            Visibility = Visibility.Collapsed,
            IsHitTestVisible = false
        };

        _headBlock = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Visibility = Visibility.Collapsed,
            IsHitTestVisible = false
        };
        _headBlock.Children.Add(_headPlus);
        _headBlock.Children.Add(_headBars);
        _headBlock.Children.Add(_headLabel);

        _stackGlyph = BuildStackGlyph();
        _playGlyph = BuildPlayGlyph();
        _lockGlyph = BuildLockGlyph();
        _freeBadge = BuildFreeBadge();
        _youBadge = BuildYouBadge();
        _pickBadge = BuildPickBadge(out _pickCheck);

        // Violet outline with a glow and no shadow offset, drawn over the whole tile when Apply
        // marks it selected.
        _selectionRing = new Border
        {
            CornerRadius = new CornerRadius(CornerRadius),
            BorderThickness = new Thickness(2),
            BorderBrush = Resource("BvcVioletBrush", Color.FromRgb(167, 139, 250)),
            Effect = new DropShadowEffect
            {
                Color = Color.FromRgb(168, 85, 247),
                Opacity = 0.48,
                BlurRadius = 8,
                ShadowDepth = 0
            },
            Visibility = Visibility.Collapsed,
            IsHitTestVisible = false
        };

        // A solid black rounded rectangle behind the frame; it is mostly hidden and only its soft,
        // offset shadow shows below the frame.
        var shadow = new Border
        {
            CornerRadius = new CornerRadius(CornerRadius),
            Background = Brushes.Black,
            IsHitTestVisible = false,
            Effect = new DropShadowEffect
            {
                Color = Colors.Black,
                Opacity = 0.6,
                BlurRadius = 2,
                ShadowDepth = 1,
                Direction = 270
            }
        };

        // Children are drawn in the order they are added: shadow at the bottom, then frame,
        // content glyphs and badges, with the selection ring on top.
        var tile = new Grid();
        tile.Children.Add(shadow);
        tile.Children.Add(_frame);
        tile.Children.Add(_headBlock);
        tile.Children.Add(_note);
        tile.Children.Add(_stackGlyph);
        tile.Children.Add(_playGlyph);
        tile.Children.Add(_lockGlyph);
        tile.Children.Add(_freeBadge);
        tile.Children.Add(_youBadge);
        tile.Children.Add(_pickBadge);
        tile.Children.Add(_selectionRing);
        // The tile layer is rendered to a cached bitmap at a fixed scale, so later changes to
        // _scale resample the cache rather than redraw the vector content.
        tile.CacheMode = new BitmapCache { RenderAtScale = 1.1478260869565218, SnapsToDevicePixels = true };

        // The live dot sits in the top-left corner and all of its placement comes from the
        // transforms set in Apply.
        _liveDot = new Ellipse
        {
            Width = 5,
            Height = 5,
            Fill = Resource("BvcSkyBrush", Color.FromRgb(14, 165, 233)),
            Visibility = Visibility.Collapsed,
            IsHitTestVisible = false,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top
        };
        // The scale comes before the translate in the group, so the offset is not multiplied by
        // the dot's own scale. It is still scaled by the tile-wide _scale around it.
        var liveDotTransforms = new TransformGroup();
        liveDotTransforms.Children.Add(_liveDotScale);
        liveDotTransforms.Children.Add(_liveDotOffset);
        _liveDot.RenderTransform = liveDotTransforms;

        // The overlay lies outside the cached tile grid, so the dot is not part of the cached
        // bitmap.
        var overlayLayer = new Grid { IsHitTestVisible = false };
        overlayLayer.Children.Add(_liveDot);

        Children.Add(tile);
        Children.Add(overlayLayer);
    }

    /// <summary>
    /// Null until the first Bind. ApplyThumbnail and RefreshBadges use it to know whether an item
    /// is bound.
    /// </summary>
    public DockTileItem? Item { get; private set; }

    /// <summary>
    /// Rebinding always clears the selection ring. Apply sets it again on the next layout pass.
    /// </summary>
    public void Bind(DockTileItem item)
    {
        Item = item;
        _selectionRing.Visibility = Visibility.Collapsed;

        ApplyItemState(item);
    }

    /// <summary>
    /// Derives every visual from the item's current state, so it can run again at any time.
    /// _frame.Background is the only part it skips when the thumbnail is unchanged.
    /// </summary>
    private void ApplyItemState(DockTileItem item)
    {
        // Having a thumbnail changes several choices below: head content is hidden, and the stack
        // and play glyphs are shown only over artwork.
        var painted = item.Thumbnail is not null;
        var note = item.Kind == DockTileKind.EmptyNote;

        _note.Visibility = note ? Visibility.Visible : Visibility.Collapsed;
        _note.Text = note ? item.Title : string.Empty;
        Cursor = note ? System.Windows.Input.Cursors.Arrow : null;

        // Head content shows only on a head tile that is not a note and has no thumbnail. A head
        // tile whose artwork has loaded shows the artwork and no head content.
        var head = item.IsHeadTile && !note && !painted;
        _headBlock.Visibility = head ? Visibility.Visible : Visibility.Collapsed;
        // Falls back to Title when HeadLabel is null and is upper-cased. It is cleared when the
        // head is hidden, so old text does not linger.
        _headLabel.Text = head ? (item.HeadLabel ?? item.Title).ToUpperInvariant() : string.Empty;
        // Playlists tiles show the three bars in place of the plus glyph. This is set even when
        // the head block is hidden, with no visible effect then.
        var bars = item.Kind == DockTileKind.Playlists;
        _headPlus.Visibility = bars ? Visibility.Collapsed : Visibility.Visible;
        _headBars.Visibility = bars ? Visibility.Visible : Visibility.Collapsed;

        // With a thumbnail, StackDepth 1 shows only the play glyph, and StackDepth 2 or more shows
        // both the play and stack glyphs. With no thumbnail neither shows.
        _stackGlyph.Visibility = item.StackDepth > 1 && painted ? Visibility.Visible : Visibility.Collapsed;
        _playGlyph.Visibility = item.StackDepth > 0 && painted ? Visibility.Visible : Visibility.Collapsed;
        // The lock is hidden once the tile is Pickable or Picked, since the pick badge takes the
        // same top-right corner.
        _lockGlyph.Visibility = item.Locked && item.Pick == DockTilePick.Unpicked ? Visibility.Visible : Visibility.Collapsed;
        _freeBadge.Visibility = DockTileBadgeLayout.ShowsFreeBadge(item.ShowFreeBadge, item.Locked) ? Visibility.Visible : Visibility.Collapsed;
        _youBadge.Visibility = item.IsUpload ? Visibility.Visible : Visibility.Collapsed;
        _liveDot.Visibility = item.LiveOnDisplay ? Visibility.Visible : Visibility.Collapsed;
        ApplyPick(item.Pick);

        // Compares references, so a new BitmapImage holding the same pixels still repaints. Going
        // back to a null thumbnail restores the panel fill.
        if (!ReferenceEquals(_paintedThumbnail, item.Thumbnail))
        {
            _paintedThumbnail = item.Thumbnail;
            _frame.Background = item.Thumbnail is null ? PanelFill() : ThumbnailBrush(item.Thumbnail);
        }
    }

    /// <summary>
    /// Delivers a loaded bitmap. With an item bound, the bitmap is stored only when the item has no
    /// thumbnail yet; otherwise the existing one is kept and this bitmap is ignored. The full state
    /// is then reapplied, because a thumbnail also changes the head and glyph visibility.
    /// </summary>
    public void ApplyThumbnail(BitmapImage bitmap)
    {
        if (Item is { } item)
        {
            item.Thumbnail ??= bitmap;
            ApplyItemState(item);
            return;
        }

        // With no item bound, paints the bitmap straight onto the frame. A later Bind whose item
        // thumbnail is a different reference, or null, replaces it.
        _paintedThumbnail = bitmap;
        _frame.Background = ThumbnailBrush(bitmap);
    }

    public void RefreshBadges()
    {
        if (Item is { } item) ApplyItemState(item);
    }

    /// <summary>
    /// Positions the tile on its parent Canvas. The along offset follows the dock edge, and the
    /// cross offset is added to crossOrigin.
    /// </summary>
    public void Apply(DockTileFrame frame, bool isSelected, DockEdge edge, double crossOrigin)
    {
        // The scale comes from width alone and is applied to both axes, so frame height has no
        // effect; for example, a base width of 100 and a frame width of 120 give a scale of 1.2.
        var scale = frame.Width / _baseWidth;
        _scale.ScaleX = scale;
        _scale.ScaleY = scale;

        // On a vertical edge the tiles run top to bottom, so the along axis is Y and the cross
        // axis is X. On other edges the axes swap.
        if (DockPlacement.IsVertical(edge))
        {
            Canvas.SetLeft(this, crossOrigin + frame.CrossOffset);
            Canvas.SetTop(this, frame.AlongOffset);
        }
        else
        {
            Canvas.SetLeft(this, frame.AlongOffset);
            Canvas.SetTop(this, crossOrigin + frame.CrossOffset);
        }

        // Selection is set on every Apply rather than stored, so each layout pass must pass it in.
        _selectionRing.Visibility = isSelected ? Visibility.Visible : Visibility.Collapsed;

        // The dot's scale and position come from the edge, the current scale and the base size,
        // and are copied into the two transforms inside the overlay.
        var liveDot = DockTileBadgeLayout.LiveDot(edge, scale, _baseWidth, _baseHeight);
        _liveDotScale.ScaleX = liveDot.InverseScale;
        _liveDotScale.ScaleY = liveDot.InverseScale;
        _liveDotOffset.X = liveDot.LocalX;
        _liveDotOffset.Y = liveDot.LocalY;
    }

    /// <summary>
    /// UniformToFill covers the whole frame and crops whichever side of the artwork overflows its
    /// aspect ratio.
    /// </summary>
    private static ImageBrush ThumbnailBrush(BitmapImage bitmap) => new(bitmap) { Stretch = Stretch.UniformToFill };

    /// <summary>
    /// A new brush on each call, used as the frame background whenever there is no thumbnail.
    /// </summary>
    private static Brush PanelFill() => Resource("BvcBgPanelBrush", Color.FromArgb(189, 10, 15, 20));

    /// <summary>
    /// Two lines crossing at the centre of a 12.5-unit square, at 6.25 on each axis. The geometry
    /// is frozen so it cannot be changed and can be shared.
    /// </summary>
    private static Geometry PlusGeometry()
    {
        var centre = HeadGlyphExtent / 2;
        var geometry = new GeometryGroup();
        geometry.Children.Add(new LineGeometry(new Point(centre, 0), new Point(centre, HeadGlyphExtent)));
        geometry.Children.Add(new LineGeometry(new Point(0, centre), new Point(HeadGlyphExtent, centre)));
        geometry.Freeze();
        return geometry;
    }

    /// <summary>
    /// Three full-width bars stacked vertically with a gap above each bar but the first, 3 + 3 + 3
    /// + 3 + 3 = 15 units tall. It shares the plus glyph's bottom margin so the label sits in the
    /// same place.
    /// </summary>
    private static StackPanel BuildHeadBars()
    {
        var bars = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, StackInset + 2),
            Visibility = Visibility.Collapsed
        };
        var fill = new SolidColorBrush(Color.FromArgb(163, 255, 255, 255));
        fill.Freeze();
        // The frozen fill brush is shared by all three rectangles.
        for (var i = 0; i < 3; i++)
        {
            bars.Children.Add(new Rectangle
            {
                Width = HeadGlyphExtent,
                Height = StackBarHeight,
                RadiusX = HeadGlyphStroke,
                RadiusY = HeadGlyphStroke,
                Fill = fill,
                Margin = new Thickness(0, i == 0 ? 0 : StackBarGap, 0, 0)
            });
        }
        return bars;
    }

    /// <summary>
    /// Three 10-unit bars laid side by side with 3-unit gaps, 36 units wide, inset 6 from the
    /// bottom-left corner.
    /// </summary>
    private static StackPanel BuildStackGlyph()
    {
        var glyph = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(StackInset, 0, 0, StackInset),
            Visibility = Visibility.Collapsed,
            IsHitTestVisible = false
        };
        var fill = new SolidColorBrush(Color.FromArgb(209, 255, 255, 255));
        fill.Freeze();
        for (var i = 0; i < 3; i++)
        {
            glyph.Children.Add(new Rectangle
            {
                Width = StackBarWidth,
                Height = StackBarHeight,
                RadiusX = HeadGlyphStroke,
                RadiusY = HeadGlyphStroke,
                Fill = fill,
                Margin = new Thickness(i == 0 ? 0 : StackBarGap, 0, 0, 0)
            });
        }
        return glyph;
    }

    /// <summary>
    /// A closed, filled triangle pointing right, 14 wide and 16 tall, with its tip at mid-height.
    /// The segments are not stroked, so only the fill draws.
    /// </summary>
    private static Path BuildPlayGlyph()
    {
        var geometry = new PathGeometry();
        var figure = new PathFigure { StartPoint = new Point(0, 0), IsClosed = true, IsFilled = true };
        figure.Segments.Add(new LineSegment(new Point(14, 8), false));
        figure.Segments.Add(new LineSegment(new Point(0, 16), false));
        geometry.Figures.Add(figure);
        geometry.Freeze();
        var fill = new SolidColorBrush(Color.FromArgb(217, 255, 255, 255)); fill.Freeze();
        return new Path { Data = geometry, Fill = fill, Width = 14, Height = 16,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            Visibility = Visibility.Collapsed, IsHitTestVisible = false };
    }

    /// <summary>
    /// A padlock drawn on a fixed 8.5 by 11.5 canvas near the top-right corner: a stroked shackle
    /// over a filled rounded body.
    /// </summary>
    private static Canvas BuildLockGlyph()
    {
        var stroke = new SolidColorBrush(Colors.White);
        stroke.Freeze();
        var shackle = new PathGeometry();
        var arc = new PathFigure { StartPoint = new Point(1.85, 4.6) };
        arc.Segments.Add(new LineSegment(new Point(1.85, 3.2), true));
        // The chord from x 1.85 to 6.65 is 4.8, twice the 2.4 radius, so the arc is a half circle.
        // The two straight legs drop to y 4.6, where the body starts.
        arc.Segments.Add(new ArcSegment(new Point(6.65, 3.2), new Size(2.4, 2.4), 0, false, SweepDirection.Clockwise, true));
        arc.Segments.Add(new LineSegment(new Point(6.65, 4.6), true));
        shackle.Figures.Add(arc);
        shackle.Freeze();
        var glyph = new Canvas
        {
            Width = 8.5, Height = 11.5,
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 7, 8, 0),
            Visibility = Visibility.Collapsed, IsHitTestVisible = false,
            Background = Brushes.Transparent
        };
        glyph.Children.Add(new Path { Data = shackle, Stroke = stroke, StrokeThickness = 1.4 });
        // The body's top at 4.6 meets the ends of the shackle legs, and 4.6 + 6.9 = 11.5 fills the
        // canvas height.
        var body = new Rectangle { Width = 8.5, Height = 6.9, RadiusX = 1.3, RadiusY = 1.3, Fill = stroke };
        Canvas.SetLeft(body, 0);
        Canvas.SetTop(body, 4.6);
        glyph.Children.Add(body);
        return glyph;
    }

    private static Border BuildYouBadge() => BuildBadge("YOU", "BvcVioletBrush", Color.FromRgb(167, 139, 250));
    private static Border BuildFreeBadge() => BuildBadge("FREE", "BvcSkyBrush", Color.FromRgb(14, 165, 233));

    /// <summary>
    /// A pill-shaped label in the top-left corner, hidden at first. Its background is taken from
    /// application resources, with the given colour as the fallback.
    /// </summary>
    private static Border BuildBadge(string text, string brushKey, Color fallback)
    {
        return new Border
        {
            Padding = new Thickness(8, 3, 8, 3),
            CornerRadius = new CornerRadius(4),
            Background = Resource(brushKey, fallback),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(5, 5, 0, 0),
            Visibility = Visibility.Collapsed,
            IsHitTestVisible = false,
            Child = new TextBlock
            {
                FontFamily = DockFonts.Ui,
                Text = text,
                FontSize = 10,
                FontWeight = FontWeights.Bold,
                Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };
    }

    /// <summary>
    /// Unpicked hides the badge entirely. The other two states share one badge and differ only in
    /// brushes and the check mark.
    /// </summary>
    private void ApplyPick(DockTilePick pick)
    {
        if (pick == DockTilePick.Unpicked)
        {
            _pickBadge.Visibility = Visibility.Collapsed;
            return;
        }
        var picked = pick == DockTilePick.Picked;
        _pickBadge.Visibility = Visibility.Visible;
        // Pickable shows a dark fill with a muted outline and no check. Picked shows a sky fill
        // and outline with the check visible.
        _pickBadge.Background = picked
            ? Resource("BvcSkyBrush", Color.FromRgb(14, 165, 233))
            : Resource("BvcBgPopoverBrush", Color.FromArgb(240, 10, 15, 20));
        _pickBadge.BorderBrush = picked
            ? Resource("BvcSkyBrush", Color.FromRgb(14, 165, 233))
            : Resource("BvcMuted2Brush", Color.FromArgb(122, 255, 255, 255));
        _pickCheck.Visibility = picked ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Returns the check text through the out parameter so the constructor can keep it in a
    /// readonly field for ApplyPick to toggle.
    /// </summary>
    private static Border BuildPickBadge(out TextBlock check)
    {
        check = new TextBlock
        {
            FontFamily = DockFonts.Ui,
            Text = "✓",
            FontSize = 9,
            FontWeight = FontWeights.Bold,
            Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Visibility = Visibility.Collapsed
        };
        return new Border
        {
            Width = 15, Height = 15,
            CornerRadius = new CornerRadius(7.5),
            BorderThickness = new Thickness(HeadGlyphStroke),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 7.5, 7.5, 0),
            Visibility = Visibility.Collapsed,
            IsHitTestVisible = false,
            Child = check
        };
    }

    /// <summary>
    /// A vertical gradient for the frame border, brighter at the top and fading toward the bottom.
    /// </summary>
    private static Brush RimBrush()
    {
        var brush = new LinearGradientBrush
        {
            StartPoint = new Point(0.5, 0),
            EndPoint = new Point(0.5, 1)
        };
        brush.GradientStops.Add(new GradientStop(Color.FromArgb(77, 255, 255, 255), 0));
        brush.GradientStops.Add(new GradientStop(Color.FromArgb(20, 255, 255, 255), 1));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Uses the application resource when an application exists and the key resolves to a Brush.
    /// Otherwise it returns a new, unfrozen solid brush of the fallback colour on every call.
    /// </summary>
    private static Brush Resource(string key, Color fallback) =>
        Application.Current?.TryFindResource(key) as Brush ?? new SolidColorBrush(fallback);
}

/// <summary>A tile's badge in pick mode: hidden, an outlined circle, or picked.</summary>
public enum DockTilePick { Unpicked, Pickable, Picked }
