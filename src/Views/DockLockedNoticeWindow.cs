using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace DORDEDOR.Views;

/// <summary>
/// The card over the dock that says which feature needs a subscription. It hides rather than
/// closes, so App keeps one instance.
/// </summary>
public sealed class DockLockedNoticeWindow : Window
{
    private readonly TextBlock _title = new();
    private DockLockedEntry _entry;

    /// <summary>Raised by the unlock button with the analytics source of the entry.</summary>
    public event Action<string>? UnlockRequested;

    public DockLockedNoticeWindow()
    {
        Title = "DORDEDOR";
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        ResizeMode = ResizeMode.NoResize;
        Topmost = true;
        SizeToContent = SizeToContent.WidthAndHeight;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        _title.FontFamily = DockFonts.UiSemiBold;
        _title.FontSize = 18;
        _title.TextWrapping = TextWrapping.Wrap;
        _title.Foreground = Resource("BvcTextStrongBrush", Colors.White);
        var body = new StackPanel { Width = 340 };
        body.Children.Add(_title);
        body.Children.Add(new TextBlock
        {
            Text = "Subscribe to unlock edits, playlists and the full library.",
            FontFamily = DockFonts.Body, FontSize = 13, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0), Foreground = Resource("BvcMutedBrush", Colors.Gray),
        });
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 20, 0, 0),
        };
        var notNow = new Button { Content = "Not now", Padding = new Thickness(14, 6, 14, 6), Margin = new Thickness(0, 0, 8, 0) };
        notNow.Click += (_, _) => Dismiss();
        var unlock = new Button
        {
            Content = "Unlock", Padding = new Thickness(18, 6, 18, 6),
            Style = Application.Current?.TryFindResource("BvcCtaButton") as Style,
        };
        unlock.Click += (_, _) =>
        {
            Dismiss();
            UnlockRequested?.Invoke("locked_" + _entry);
        };
        buttons.Children.Add(notNow);
        buttons.Children.Add(unlock);
        body.Children.Add(buttons);
        Content = new Border
        {
            Padding = new Thickness(24), CornerRadius = new CornerRadius(16), Child = body,
            Background = Resource("BvcBgPanelBrush", Color.FromArgb(0xF0, 0x0A, 0x0F, 0x14)),
            BorderBrush = Resource("BvcLineBrush", Color.FromArgb(0x1A, 0xFF, 0xFF, 0xFF)),
            BorderThickness = new Thickness(1),
        };
        PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) { e.Handled = true; Dismiss(); } };
    }

    /// <summary>Shows the notice for the feature the user reached.</summary>
    public void Open(DockLockedEntry entry)
    {
        _entry = entry;
        _title.Text = entry switch
        {
            DockLockedEntry.AdjustedShelfTile or DockLockedEntry.PreviewAdjustCircle => "Edits need a subscription",
            DockLockedEntry.PlaylistCardPlay => "Playing playlists needs a subscription",
            _ => "Playlists need a subscription",
        };
        if (!IsVisible) Show();
        Activate();
    }

    /// <summary>Hides the notice; a no-op when it is hidden.</summary>
    public void Dismiss()
    {
        if (IsVisible) Hide();
    }

    private static Brush Resource(string key, Color fallback) =>
        Application.Current?.TryFindResource(key) as Brush ?? new SolidColorBrush(fallback);
}
