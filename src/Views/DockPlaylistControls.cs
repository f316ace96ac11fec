/*
 * Builds a fixed 880×168 canvas of playlist controls and reports user choices only through events.
 * The constructor creates every element, using theme resources where found and hard-coded colours
 * otherwise, adds them to the canvas and wires their clicks; Place then sets all absolute
 * positions once. The host pushes state through Bind, SetRotating, SetPlaying and
 * SetDownloadProgress. The _deleteArmed flag, shared by OnDeletePressed and DisarmDelete, decides
 * whether the row shows the delete, edit and play buttons or the KEEP and DELETE PLAYLIST
 * capsules. Every other button disarms first, before raising its own event.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DORDEDOR.Views;

/// <summary>The dock playlist controls: a wide panel holding a chip carousel, round DELETE/EDIT buttons, a DELETE that turns into a two-step confirm
/// (click, then KEEP or DELETE PLAYLIST — a destructive action never fires on one click), and the PLAY chip with download progress below it.
/// Events only; the host resolves choices into library calls.</summary>
public sealed class DockPlaylistControls : Canvas
{
    private readonly Border _panel;
    private readonly DockPlaylistChipStrip _strip = new();
    private readonly DockScrollAffordance _leading = new(DockScrollEnd.Leading);
    private readonly DockScrollAffordance _trailing = new(DockScrollEnd.Trailing);
    private readonly Border _delete;
    private readonly TextBlock _deleteGlyph;
    private readonly Border _edit;
    private const string DeleteGlyph = "\uE74D";
    private const string EditGlyph = "\uE70F";
    private readonly Border _play;
    private readonly TextBlock _playLabel;
    private readonly Border _confirm;
    private readonly Border _keep;
    internal const string ConfirmLabel = "DELETE PLAYLIST";
    internal const string KeepLabel = "KEEP";
    /// <summary>
    /// Only KEEP has a fixed width; in Place the confirm capsule takes what is left of the action
    /// row.
    /// </summary>
    private const double KeepCapsuleWidth = 96;
    private readonly ProgressBar _progress;
    private readonly TextBlock _progressText;
    /// <summary>
    /// True while the confirm pair is shown and the delete, edit and play buttons are collapsed.
    /// Each toggle returns early if the flag is already in its target state, so repeated calls do
    /// nothing.
    /// </summary>
    private bool _deleteArmed;

    public DockPlaylistControls()
    {
        Width = 880; Height = 168; Background = Brushes.Transparent;

        _panel = new Border { Width = 810, Height = 82, CornerRadius = new CornerRadius(14),
            Background = Resource<Brush>("BvcBgPanelBrush") ?? new SolidColorBrush(Color.FromArgb(0xBD, 0x0A, 0x0F, 0x14)),
            BorderThickness = new Thickness(1), BorderBrush = Resource<Brush>("BvcLineSoftBrush") ?? new SolidColorBrush(Color.FromArgb(0x0F, 0xFF, 0xFF, 0xFF)) };

        _deleteGlyph = Glyph(DeleteGlyph, 14, Resource<Brush>("BvcTextBrush") ?? Brushes.White);
        _delete = Circle(_deleteGlyph, ringed: false);
        _edit = Circle(Glyph(EditGlyph, 14, Resource<Brush>("BvcTextBrush") ?? Brushes.White), ringed: false);

        _playLabel = new TextBlock
        {
            FontFamily = Resource<FontFamily>("BvcTitleFontSemiBold") ?? new FontFamily("Segoe UI"),
            FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        };
        _play = new Border { Width = 169, Height = 44, CornerRadius = new CornerRadius(22), Background = HorizontalGradient(),
            Cursor = System.Windows.Input.Cursors.Hand, Child = _playLabel };

        _confirm = Capsule(ConfirmLabel, Resource<Brush>("BvcPinkBrush") ?? Brushes.DeepPink, Brushes.White);
        _keep = Capsule(KeepLabel, Resource<Brush>("BvcBgPanelBrush") ?? new SolidColorBrush(Color.FromArgb(0xBD, 0x0A, 0x0F, 0x14)),
            Resource<Brush>("BvcTextBrush") ?? Brushes.White);
        _keep.BorderThickness = new Thickness(1);
        _keep.BorderBrush = LineBrush();
        // Both capsules start collapsed to match _deleteArmed starting false.
        _confirm.Visibility = _keep.Visibility = Visibility.Collapsed;

        _progress = new ProgressBar
        {
            Height = 3, Width = 169, Minimum = 0, Maximum = 1,
            Foreground = Resource<Brush>("BvcSkyBrush") ?? Brushes.DeepSkyBlue,
            Background = Resource<Brush>("BvcBgPanelBrush") ?? Brushes.Transparent,
            BorderThickness = new Thickness(0), Visibility = Visibility.Collapsed,
        };
        _progressText = new TextBlock
        {
            FontFamily = Resource<FontFamily>("BvcBodyFont") ?? new FontFamily("Segoe UI"), FontSize = 11,
            Foreground = Resource<Brush>("BvcMutedBrush") ?? Brushes.Gray,
            TextAlignment = TextAlignment.Center, Width = 880, Visibility = Visibility.Collapsed,
        };

        // Canvas draws children in the order they are added. The panel goes first so it sits
        // behind the strip, and the confirm pair goes last so it draws over the buttons it shares
        // a row with.
        Children.Add(_panel); Children.Add(_strip); Children.Add(_leading); Children.Add(_trailing);
        Children.Add(_delete); Children.Add(_edit); Children.Add(_play); Children.Add(_progress); Children.Add(_progressText);
        Children.Add(_confirm); Children.Add(_keep);

        // Passes the strip's list index through unchanged.
        _strip.RemoveRequested += index => RemoveRequested?.Invoke(index);

        // Marking each click handled stops it bubbling to ancestors. The delete button only arms
        // the confirm step and raises nothing.
        _delete.MouseLeftButtonUp += (_, e) => { e.Handled = true; OnDeletePressed(); };
        // Disarms before raising DeleteConfirmed, so the row is back to the circles before the
        // host reacts.
        _confirm.MouseLeftButtonUp += (_, e) => { e.Handled = true; DisarmDelete(); DeleteConfirmed?.Invoke(); };
        _keep.MouseLeftButtonUp += (_, e) => { e.Handled = true; DisarmDelete(); };
        _edit.MouseLeftButtonUp += (_, e) => { e.Handled = true; DisarmDelete(); EditRequested?.Invoke(); };
        _play.MouseLeftButtonUp += (_, e) => { e.Handled = true; DisarmDelete(); PlayToggleRequested?.Invoke(); };
        // Positions are constants, so this single call in the constructor is the only layout pass.
        Place();
    }

    /// <summary>Fired when a paged chip is removed; the argument is its position in the bound list.</summary>
    public event Action<int>? RemoveRequested;
    public event Action? EditRequested;
    public event Action? PlayToggleRequested;
    public event Action? DeleteConfirmed;

    public void Bind(IReadOnlyList<DockPlaylistChip> chips, int? rotatingIndex)
    {
        // Rebinding drops any pending confirm, so a DELETE armed for the old list cannot carry
        // over to the new one.
        DisarmDelete();
        _strip.Bind(chips);
        _strip.SetRotating(rotatingIndex);
        // Both scroll affordances are attached again on every bind, with the same 54px inset at
        // each end.
        _leading.Attach(_strip, DockEdge.Top, chipEdgeInset: 54);
        _trailing.Attach(_strip, DockEdge.Top, chipEdgeInset: 54);
    }

    /// <summary>
    /// Forwards to the strip only and leaves the delete state alone.
    /// </summary>
    public void SetRotating(int? index) => _strip.SetRotating(index);

    public void SetPlaying(bool playing)
    {
        _playLabel.Text = DockPlaylistText.PlayLabel(playing);
        // Dims the chip slightly while playing and restores full opacity otherwise.
        _play.Opacity = playing ? 0.85 : 1;
    }

    public void SetDownloadProgress(int done, int total)
    {
        // A total of zero or less hides the bar and the caption and skips Fraction entirely, so an
        // empty download never shows progress.
        if (total <= 0) { _progress.Visibility = _progressText.Visibility = Visibility.Collapsed; return; }
        // The bar's range is 0 to 1, so Fraction's result is read on that scale.
        _progress.Value = DockPlaylistPrefetch.Fraction(done, total);
        _progress.Visibility = Visibility.Visible;
        _progressText.Text = DockPlaylistText.Downloading(done, total);
        _progressText.Visibility = Visibility.Visible;
    }

    /// <summary>Back to the circles (mouse leave, window hide, rebind).</summary>
    public void DisarmDelete()
    {
        if (!_deleteArmed) return;
        _deleteArmed = false;
        _confirm.Visibility = _keep.Visibility = Visibility.Collapsed;
        _delete.Visibility = _edit.Visibility = _play.Visibility = Visibility.Visible;
    }

    private void OnDeletePressed()
    {
        // A second press while the confirm is showing is ignored.
        if (_deleteArmed) return;
        _deleteArmed = true;
        // Play is hidden as well, because the confirm pair covers the whole row width.
        _delete.Visibility = _edit.Visibility = _play.Visibility = Visibility.Collapsed;
        _confirm.Visibility = _keep.Visibility = Visibility.Visible;
    }

    private void Place()
    {
        const double panelLeft = 35;
        const double carouselTop = 14, carouselHeight = 54;
        // 14 + 54 + 26 puts the action row top at 94; it plus the 44px action height, the
        // progress gap, the 3px bar and the caption (7 below it, about 15 tall) must stay inside
        // the 168px canvas height.
        const double actionTop = carouselTop + carouselHeight + 26; // 94
        const double actionHeight = 44, playWidth = 169;

        Canvas.SetLeft(_panel, panelLeft); Canvas.SetTop(_panel, 0);

        // Carousel.
        Canvas.SetLeft(_strip, panelLeft + 21); Canvas.SetTop(_strip, carouselTop);
        // The affordances sit at 14 and 848, just outside the panel, which runs from 35 to 845.
        Canvas.SetLeft(_leading, panelLeft - 21); Canvas.SetTop(_leading, carouselTop);
        Canvas.SetLeft(_trailing, panelLeft + 813); Canvas.SetTop(_trailing, carouselTop);

        // Delete row, centred in the canvas: two 44px circles then a 169px primary play chip. The delete confirm keeps
        // the same primary-chip width on its right side (beside a fixed-size KEEP chip) so the row does not jump on the two-step
        // destructive action.
        double row = DockPreviewLayout.ActionRowWidth(2, playWidth);
        double buttonLeft = DockPreviewLayout.ActionRowLeft(row);
        Canvas.SetLeft(_delete, buttonLeft); Canvas.SetTop(_delete, actionTop);
        Canvas.SetLeft(_edit, buttonLeft + 52); Canvas.SetTop(_edit, actionTop);
        // Each circle is 44px with an 8px gap, so edit sits at buttonLeft+52 and play at
        // buttonLeft+104.
        double playLeft = buttonLeft + 52 + 44 + 8;
        Canvas.SetLeft(_play, playLeft); Canvas.SetTop(_play, actionTop);
        // KEEP is right-aligned at buttonLeft+row−96 and confirm starts at buttonLeft with width
        // row−104. That leaves an 8px gap, and the pair spans the same row as the buttons.
        _confirm.Width = row - KeepCapsuleWidth - 8; _keep.Width = KeepCapsuleWidth;
        Canvas.SetLeft(_confirm, buttonLeft); Canvas.SetTop(_confirm, actionTop);
        Canvas.SetLeft(_keep, buttonLeft + row - KeepCapsuleWidth); Canvas.SetTop(_keep, actionTop);

        // Download progress under the play chip.
        double progressTop = actionTop + actionHeight + 8;
        Canvas.SetLeft(_progress, playLeft); Canvas.SetTop(_progress, progressTop);
        // The caption starts at 0 and is 880 wide, so it centres across the whole canvas, not just
        // under the play chip.
        Canvas.SetLeft(_progressText, 0); Canvas.SetTop(_progressText, progressTop + 7);
    }

    /// <summary>
    /// A corner radius of 22 on a 44px square makes a circle. ringed selects a 2px violet border;
    /// otherwise the border is the 1px line brush.
    /// </summary>
    private Border Circle(TextBlock content, bool ringed) => new()
    {
        Width = 44, Height = 44, CornerRadius = new CornerRadius(22),
        Background = Resource<Brush>("BvcBgPanelBrush") ?? new SolidColorBrush(Color.FromArgb(0xBD, 0x0A, 0x0F, 0x14)),
        BorderThickness = new Thickness(ringed ? 2 : 1),
        BorderBrush = ringed ? (Resource<Brush>("BvcVioletBrush") ?? Brushes.MediumPurple) : LineBrush(),
        Cursor = System.Windows.Input.Cursors.Hand, Child = content,
    };

    /// <summary>
    /// Sets no width; Place assigns the widths of both capsules.
    /// </summary>
    private Border Capsule(string text, Brush background, Brush foreground) => new()
    {
        Height = 44, CornerRadius = new CornerRadius(22), Background = background,
        Cursor = System.Windows.Input.Cursors.Hand,
        Child = new TextBlock
        {
            Text = text, FontFamily = Resource<FontFamily>("BvcTitleFontSemiBold") ?? new FontFamily("Segoe UI"),
            FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = foreground,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        },
    };

    /// <summary>
    /// Falls back to a faint translucent white when the theme has no line brush.
    /// </summary>
    private static Brush LineBrush() => Resource<Brush>("BvcLineBrush") ?? new SolidColorBrush(Color.FromArgb(0x1A, 0xFF, 0xFF, 0xFF));

    /// <summary>Centred Segoe MDL2 Assets glyph for the round buttons.</summary>
    private static TextBlock Glyph(string text, double size, Brush foreground) => new()
    {
        Text = text,
        FontSize = size,
        FontFamily = new FontFamily("Segoe MDL2 Assets"),
        Foreground = foreground,
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>
    /// Runs sky to violet left to right along the vertical middle. Each end falls back when its key
    /// is missing or is not a Color.
    /// </summary>
    private static Brush HorizontalGradient() => new LinearGradientBrush(
        ResourceColor("BvcSky", Color.FromRgb(0x0E, 0xA5, 0xE9)),
        ResourceColor("BvcViolet", Color.FromRgb(0xA7, 0x8B, 0xFA)),
        new Point(0, 0.5), new Point(1, 0.5));

    /// <summary>
    /// Every left-button release that reaches the canvas, including clicks on empty areas, is
    /// marked handled so it does not bubble to the host.
    /// </summary>
    protected override void OnMouseLeftButtonUp(System.Windows.Input.MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonUp(e);
        e.Handled = true;
    }

    /// <summary>
    /// Returns null when there is no Application, the key is missing or the resource has a
    /// different type, which triggers the ?? fallbacks at each call site.
    /// </summary>
    private static T? Resource<T>(string key) where T : class
        => System.Windows.Application.Current?.TryFindResource(key) as T;

    private static Color ResourceColor(string key, Color fallback)
        => System.Windows.Application.Current?.TryFindResource(key) is Color color ? color : fallback;
}
