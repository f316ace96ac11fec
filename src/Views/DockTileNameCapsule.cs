using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DORDEDOR.Views;

/// <summary>The pill with a tile's name, drawn by the strip beside or beneath the tile.</summary>
public sealed class DockTileNameCapsule : Border
{
    private readonly TextBlock _text = new()
    {
        FontFamily = DockFonts.UiSemiBold,
        FontSize = 12,
        MaxWidth = 220,
        TextTrimming = TextTrimming.CharacterEllipsis,
        Foreground = Application.Current?.TryFindResource("BvcTextBrush") as Brush
            ?? new SolidColorBrush(Color.FromArgb(0xEB, 0xFF, 0xFF, 0xFF)),
    };

    public DockTileNameCapsule()
    {
        CornerRadius = new CornerRadius(10);
        Padding = new Thickness(10, 3, 10, 4);
        Background = Application.Current?.TryFindResource("BvcBgPopoverBrush") as Brush
            ?? new SolidColorBrush(Color.FromArgb(0xF0, 0x0A, 0x0F, 0x14));
        IsHitTestVisible = false;
        Visibility = Visibility.Collapsed;
        Child = _text;
    }

    /// <summary>Shows the capsule with this text.</summary>
    public void Show(string title)
    {
        _text.Text = title;
        Visibility = Visibility.Visible;
    }
}
