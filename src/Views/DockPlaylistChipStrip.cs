using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DORDEDOR.Cache;
using DORDEDOR.Utilities;
using WpfImage = System.Windows.Controls.Image;

namespace DORDEDOR.Views;

/// <summary>
/// The playlist card's carousel: one chip per item in item order, each with its art and a remove
/// button, an item its source lost marked missing, the one now playing ringed. Its chevrons
/// scroll it.
/// </summary>
public sealed class DockPlaylistChipStrip : DockScrollStrip
{
    private const double ViewportWidth = 768;
    private const double ChipWidth = 96;
    private const double ChipHeight = 54;
    private const double ChipPitch = ChipWidth + 10;
    private const double ChipRadius = 8;
    private const int PageChips = 4;

    private readonly List<Border> _rings = new();

    public DockPlaylistChipStrip() : base(ViewportWidth, ChipHeight) { }

    /// <summary>A chip's remove button was clicked; the argument is its item's index.</summary>
    public event Action<int>? RemoveRequested;

    /// <summary>Builds one chip per entry, keeping the scroll position where it still fits.</summary>
    public void Bind(IReadOnlyList<DockPlaylistChip> chips)
    {
        Content.Children.Clear();
        _rings.Clear();
        for (var i = 0; i < chips.Count; i++)
        {
            var chip = Chip(chips[i], i);
            Canvas.SetLeft(chip, i * ChipPitch);
            Content.Children.Add(chip);
        }
        // A removal rebinds the same playlist, so the carousel stays where the user was; a glide
        // over the old chips stops.
        Scroll.SetMaxOffset(Math.Max(0, chips.Count * ChipPitch - 10 - ViewportWidth));
        Scroll.SetOffset(Scroll.Offset);
        Apply();
    }

    /// <summary>Rings the chip of the item now playing; null rings none.</summary>
    public void SetRotating(int? index)
    {
        for (var i = 0; i < _rings.Count; i++)
            _rings[i].Visibility = i == index ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <inheritdoc/>
    protected override double PageDistance(int direction) => Math.Sign(direction) * PageChips * ChipPitch;

    private Border Chip(DockPlaylistChip chip, int index)
    {
        var face = new Grid();
        var image = new WpfImage { Stretch = Stretch.UniformToFill };
        face.Children.Add(image);
        if (chip.Missing)
        {
            face.Children.Add(new TextBlock
            {
                Text = "MISSING",
                FontFamily = Resource<FontFamily>("BvcTitleFontSemiBold") ?? DockFonts.UiSemiBold,
                FontSize = 9,
                Foreground = Resource<Brush>("BvcPinkBrush") ?? Brushes.DeepPink,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            });
        }
        else
        {
            LoadArt(image, chip);
        }

        var remove = new Border
        {
            Width = 18, Height = 18, CornerRadius = new CornerRadius(9),
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 4, 4, 0),
            Background = new SolidColorBrush(Color.FromArgb(0xCC, 0, 0, 0)),
            Cursor = Cursors.Hand,
            ToolTip = "Remove from playlist",
            Child = new TextBlock
            {
                Text = "\uE711", FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 8,
                Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            },
        };
        remove.MouseLeftButtonUp += (_, e) => { e.Handled = true; RemoveRequested?.Invoke(index); };
        face.Children.Add(remove);

        var ring = new Border
        {
            BorderThickness = new Thickness(2),
            BorderBrush = Resource<Brush>("BvcVioletBrush") ?? Brushes.MediumPurple,
            CornerRadius = new CornerRadius(ChipRadius),
            IsHitTestVisible = false,
            Visibility = Visibility.Collapsed,
        };
        _rings.Add(ring);
        face.Children.Add(ring);
        RoundedClip.Apply(face, ChipRadius);

        return new Border
        {
            Width = ChipWidth,
            Height = ChipHeight,
            CornerRadius = new CornerRadius(ChipRadius),
            Background = Resource<Brush>("BvcBgPanelBrush") ?? new SolidColorBrush(Color.FromArgb(0xBD, 0x0A, 0x0F, 0x14)),
            Opacity = chip.Missing ? 0.6 : 1,
            ToolTip = chip.Title,
            Child = face,
        };
    }

    private static async void LoadArt(WpfImage image, DockPlaylistChip chip)
    {
        // A chip whose art fails to load keeps its plain face; async void, so nothing may escape.
        try
        {
            if (chip.ThumbnailPath is { } path)
            {
                var bitmap = new System.Windows.Media.Imaging.BitmapImage();
                bitmap.BeginInit();
                bitmap.UriSource = new Uri(path, UriKind.Absolute);
                bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bitmap.DecodePixelWidth = 192;
                bitmap.EndInit();
                bitmap.Freeze();
                image.Source = bitmap;
            }
            else if (chip.ThumbnailUrl is { } url)
            {
                image.Source = await HeroImageCache.GetAsync(url, 192);
            }
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"[DockPlaylistChipStrip] chip art failed: {ex.Message}");
        }
    }

    private static T? Resource<T>(string key) where T : class =>
        Application.Current?.TryFindResource(key) as T;
}
