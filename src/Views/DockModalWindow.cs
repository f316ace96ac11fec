using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DORDEDOR.Services;

namespace DORDEDOR.Views;

/// <summary>
/// The paywall over the dock: the benefits and a subscribe button that opens the hosted checkout in
/// the browser. It unlocks nothing itself; only the signed entitlement grants access.
/// </summary>
public sealed class DockModalWindow : DockSurfaceWindow
{
    static DockModalWindow _current = null!;

    readonly string? _source;
    readonly TextBlock _error;
    readonly Button _subscribe;

    /// <summary>Shows the paywall, or brings the open one forward.</summary>
    public static void ShowPaywall(string? source)
    {
        var shown = _current is { IsLoaded: true };
        ShowSingle(ref _current, () => new DockModalWindow(source, new StackPanel()));
        if (!shown) AnalyticsService.SubscriptionModalViewed(source);
    }

    private DockModalWindow(string? source, StackPanel body) : base(Backdrop(body), coversScreen: true)
    {
        Title = "DORDEDOR";
        _source = source;
        body.Children.Add(new TextBlock
        {
            Text = "DORDEDOR", Style = FindStyle("BvcWordmark"), FontSize = 26,
            HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 16),
        });
        body.Children.Add(new TextBlock
        {
            Text = "Unlock the full library", FontFamily = DockFonts.UiSemiBold, FontSize = 19,
            Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center,
        });
        var benefits = new StackPanel { Margin = new Thickness(0, 22, 0, 0) };
        PaywallBenefitList.Fill(benefits);
        body.Children.Add(benefits);
        _subscribe = new Button
        {
            Style = FindStyle("BvcCtaButton"), HorizontalAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(12, 13, 12, 13), Margin = new Thickness(0, 22, 0, 0),
            Content = new TextBlock { Text = "Subscribe", FontSize = 14 },
        };
        _subscribe.Click += async (_, _) => await SubscribeAsync();
        body.Children.Add(_subscribe);
        _error = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap, FontSize = 12, Margin = new Thickness(0, 10, 0, 0),
            Foreground = Brushes.IndianRed, Visibility = Visibility.Collapsed,
        };
        body.Children.Add(_error);
        var close = new Button
        {
            Background = Brushes.Transparent, BorderThickness = new Thickness(0), Cursor = System.Windows.Input.Cursors.Hand,
            Foreground = TryFindResource("BvcMuted2Brush") as Brush ?? Brushes.Gray,
            HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 12, 0, 0),
            Content = new TextBlock { Text = "Not now", FontSize = 12 },
        };
        close.Click += (_, _) => Close();
        body.Children.Add(close);
    }

    async Task SubscribeAsync()
    {
        AnalyticsService.SubscribeButtonClicked();
        // Choosing to subscribe here replaces the sign-in pitch that may still be pending.
        SignInSubscribePitch.Cancel();
        _subscribe.IsEnabled = false;
        _error.Visibility = Visibility.Collapsed;
        try
        {
            var url = await CloudFunctions.CreateSubscriptionCheckoutAsync();
            // Only the hosted checkout is opened, as the purchase path checks too.
            if (url.Scheme != "https" || !url.Host.EndsWith(".stripe.com")) throw new InvalidCheckoutUrlException();
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = url.ToString(), UseShellExecute = true });
            Close();
        }
        catch (Exception ex)
        {
            AnalyticsService.CheckoutStartFailed(ex, _source);
            _error.Text = "Couldn't start the checkout: " + ex.Message;
            _error.Visibility = Visibility.Visible;
            _subscribe.IsEnabled = true;
        }
    }

    protected override void OnSurfaceClosed() => _current = null!;

    static Style? FindStyle(string key) => Application.Current?.TryFindResource(key) as Style;

    static UIElement Backdrop(StackPanel body)
    {
        var panel = new Border
        {
            Width = 380, Padding = new Thickness(32), HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center, Style = FindStyle("BvcGlassPanel"), Child = body,
        };
        return new Grid { Background = new SolidColorBrush(Color.FromArgb(166, 0, 0, 0)), Children = { panel } };
    }
}
