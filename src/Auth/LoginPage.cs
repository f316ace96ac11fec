/*
 * Builds a sign-in card entirely in code and hands the entered credentials to AuthManager.Shared.
 * Both the "Sign in" button and Enter in either field lead to Submit with signUp false, while
 * "Create account" passes true. Submit disables both action buttons for the length of one request,
 * then shows either nothing or an error line. The "Not now" link stays hidden and inert until a
 * host calls OfferNotNow. Styles, brushes and fonts come from resources when found, with fixed
 * fallbacks otherwise.
 */
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DORDEDOR.Services;
using DORDEDOR.Views;

namespace DORDEDOR.Auth;

/// <summary>
/// The sign-in card's content: email, password, "Sign in" and "Create account", an error line,
/// and a "Not now" link once <see cref="OfferNotNow"/> is called. It draws its own panel, so a
/// host can leave its background transparent. Success is reported through
/// <see cref="AuthManager.StateChanged"/>.
/// </summary>
public sealed class LoginPage : UserControl
{
    private readonly TextBox _email;
    private readonly PasswordBox _password;
    private readonly TextBlock _error;
    private readonly Button _signIn;
    private readonly Button _signUp;
    private readonly Button _notNow;
    /// <summary>
    /// Null until OfferNotNow runs, so a click on the link before then does nothing.
    /// </summary>
    private Action? _notNowAction;

    public LoginPage()
    {
        _email = new TextBox { Margin = new Thickness(0, 6, 0, 14), Padding = new Thickness(8, 7, 8, 7), FontSize = 14 };
        _password = new PasswordBox { Margin = new Thickness(0, 6, 0, 0), Padding = new Thickness(8, 7, 8, 7), FontSize = 14 };
        // Enter in either field signs in, as a form would.
        _email.KeyDown += OnFieldKeyDown;
        _password.KeyDown += OnFieldKeyDown;
        // Collapsed until a Submit fails; each new Submit hides it again before sending.
        _error = new TextBlock
        {
            Foreground = TryFindResource("BvcErrorBrush") as Brush ?? new SolidColorBrush(Color.FromRgb(0xF8, 0x71, 0x71)),
            FontFamily = DockFonts.Body, FontSize = 12, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 10, 0, 0), Visibility = Visibility.Collapsed,
        };
        // Its IsEnabled state doubles as the busy flag that Submit checks before starting a
        // request.
        _signIn = new Button
        {
            Style = TryFindResource("BvcCtaButton") as Style, Padding = new Thickness(12, 11, 12, 11),
            Margin = new Thickness(0, 18, 0, 0), Content = "Sign in", FontSize = 14,
        };
        _signIn.Click += (_, _) => Submit(signUp: false);
        _signUp = LinkButton("Create account");
        _signUp.Click += (_, _) => Submit(signUp: true);
        _notNow = LinkButton("Not now");
        _notNow.Visibility = Visibility.Collapsed;
        _notNow.Click += (_, _) => _notNowAction?.Invoke();

        var body = new StackPanel
        {
            Children =
            {
                new TextBlock
                {
                    Text = "DORDEDOR", Style = TryFindResource("BvcWordmark") as Style, FontSize = 24,
                    HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 6),
                },
                Label("Sign in to play and sync your live wallpapers.", 13, "BvcMutedBrush", new Thickness(0, 0, 0, 22), TextAlignment.Center),
                Label("Email", 12, "BvcTextBrush", new Thickness(0), TextAlignment.Left),
                _email,
                Label("Password", 12, "BvcTextBrush", new Thickness(0), TextAlignment.Left),
                _password,
                _error,
                _signIn,
                _signUp,
                _notNow,
            },
        };
        // TryFindResource returns null for a missing key, which leaves the border with its default
        // style.
        Content = new Border
        {
            Width = 340, Padding = new Thickness(30), Style = TryFindResource("BvcGlassPanel") as Style, Child = body,
        };
    }

    /// <summary>Shows the "Not now" link, which runs the given action.</summary>
    public void OfferNotNow(Action notNow)
    {
        // A second call replaces the earlier action rather than adding to it.
        _notNowAction = notNow;
        _notNow.Visibility = Visibility.Visible;
    }

    private void OnFieldKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        // Marked handled so the Enter key goes no further once it has started a sign-in.
        e.Handled = true;
        Submit(signUp: false);
    }

    /// <summary>
    /// async void, so every exception from the awaited calls must be caught here; none escapes to
    /// the caller.
    /// </summary>
    private async void Submit(bool signUp)
    {
        // One request at a time: a second click while one is on its way does nothing.
        if (!_signIn.IsEnabled) return;
        // The "Not now" link stays enabled, so the user can still leave while a request is
        // pending.
        _signIn.IsEnabled = _signUp.IsEnabled = false;
        _error.Visibility = Visibility.Collapsed;
        try
        {
            if (signUp) await AuthManager.Shared.SignUpAsync(_email.Text, _password.Password);
            else await AuthManager.Shared.SignInAsync(_email.Text, _password.Password);
            // Reached only when the sign-in or sign-up call returned without throwing.
            SignInSubscribePitch.NoteInteractiveSignIn();
        }
        catch (Exception ex)
        {
            // A network failure or timeout gets a fixed message; any other exception's own message
            // is shown as it stands, which for AuthManager's refusals is already written for the
            // user.
            _error.Text = ex is HttpRequestException or TaskCanceledException
                ? "Can't reach DORDEDOR right now. Check your internet connection and try again."
                : ex.Message;
            _error.Visibility = Visibility.Visible;
        }
        finally
        {
            // Runs on success and failure alike, so the form never stays locked after a request.
            _signIn.IsEnabled = _signUp.IsEnabled = true;
        }
    }

    private Button LinkButton(string text) => new()
    {
        Background = Brushes.Transparent, BorderThickness = new Thickness(0), Cursor = Cursors.Hand,
        Foreground = TryFindResource("BvcMutedBrush") as Brush ?? Brushes.Gray,
        HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 12, 0, 0),
        Content = new TextBlock { Text = text, FontSize = 12, FontFamily = DockFonts.Body },
    };

    /// <summary>
    /// Prefers the BvcBodyFont resource, and falls back to white when the named brush is missing.
    /// </summary>
    private TextBlock Label(string text, double size, string brushKey, Thickness margin, TextAlignment alignment) => new()
    {
        Text = text, FontSize = size, Margin = margin, TextAlignment = alignment, TextWrapping = TextWrapping.Wrap,
        FontFamily = TryFindResource("BvcBodyFont") as FontFamily ?? DockFonts.Body,
        Foreground = TryFindResource(brushKey) as Brush ?? Brushes.White,
    };
}
