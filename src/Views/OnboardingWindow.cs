/*
 * Builds a borderless, transparent first-run card in code: three wrapped text lines and a
 * right-aligned button stacked inside a rounded border, centered on screen and sized to its
 * content. Brushes and the button style come from application resources when they exist, with
 * fixed colors as fallbacks. However the card is closed, by button, Escape or otherwise, the
 * onboarding preference is written.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DORDEDOR.Auth;

namespace DORDEDOR.Views;

/// <summary>The first-run card: what the dock is and how to set a wallpaper. Closing it marks it seen.</summary>
public sealed class OnboardingWindow : Window
{
    public OnboardingWindow()
    {
        Title = "Welcome to DORDEDOR";
        WindowStyle = WindowStyle.None;
        // Transparency needs WindowStyle.None, set just above, and the transparent background lets
        // the border's rounded corners show through.
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.WidthAndHeight;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        var body = new StackPanel { Width = 360 };
        body.Children.Add(Line("WELCOME TO DORDEDOR", DockFonts.UiSemiBold, 11, "BvcMutedBrush", Colors.Gray));
        body.Children.Add(Line("Your desktop, alive.", DockFonts.UiLight, 26, "BvcTextStrongBrush", Colors.White));
        body.Children.Add(Line("The dock along the edge of your screen lists loops, your own videos, edits and playlists. " +
            "Click a tile to preview it, then SET AS WALLPAPER. The tray icon brings the dock back and holds the settings.",
            DockFonts.Body, 13, "BvcTextBrush", Colors.White));
        var done = new Button
        {
            Content = "Got it", Padding = new Thickness(18, 8, 18, 8), Margin = new Thickness(0, 20, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Right,
            Style = Application.Current?.TryFindResource("BvcCtaButton") as Style,
        };
        done.Click += (_, _) => Close();
        body.Children.Add(done);
        Content = new Border
        {
            Padding = new Thickness(28), CornerRadius = new CornerRadius(16), Child = body,
            Background = Application.Current?.TryFindResource("IxnotroBgBrush") as Brush
                ?? new SolidColorBrush(Color.FromRgb(0x0A, 0x0F, 0x14)),
        };
        // With no title bar, pressing anywhere on the card lets the user drag the window.
        MouseLeftButtonDown += (_, _) => DragMove();
        PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };
        // However it is closed, the card is not shown again.
        Closed += (_, _) => Preferences.Set("hasSeenOnboarding", "True");
    }

    /// <summary>
    /// Each row wraps within the 360-pixel column with a 6-pixel top gap; when Application.Current
    /// is null or the key is missing, the fallback color is used.
    /// </summary>
    static TextBlock Line(string text, FontFamily font, double size, string brushKey, Color fallback) => new()
    {
        Text = text, FontFamily = font, FontSize = size, TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 6, 0, 0),
        Foreground = Application.Current?.TryFindResource(brushKey) as Brush ?? new SolidColorBrush(fallback),
    };
}
