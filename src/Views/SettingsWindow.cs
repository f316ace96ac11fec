/*
 * Builds the settings dialog in code as one column: an account line, an optional upgrade button,
 * taskbar and login-start checkboxes, feedback, and an optional sign-out. Which buttons appear is
 * decided once at construction from the entitlement and sign-in state, so they stay as built while
 * the window is open. Upgrade and sign-out both close the window, and upgrade first raises the
 * flag the caller reads after closing. The checkboxes act on each click rather than on close.
 */
using System.Windows;
using System.Windows.Controls;
using DORDEDOR.Auth;
using DORDEDOR.Services;
using DORDEDOR.Startup;
using DORDEDOR.Utilities;

namespace DORDEDOR.Views;

/// <summary>Account status, upgrade, taskbar and login-start switches, feedback and sign-out.</summary>
public sealed class SettingsWindow : Window
{
    /// <summary>Set by the Upgrade button: App opens the paywall once this window has closed.</summary>
    public bool ShowSubscriptionModalOnClose { get; set; }

    public SettingsWindow()
    {
        Title = "DORDEDOR Settings";
        SizeToContent = SizeToContent.WidthAndHeight;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        var body = new StackPanel { Width = 340, Margin = new Thickness(24) };
        body.Children.Add(new TextBlock
        {
            Text = AccountStatus.SettingsLine(AccountStatus.Current()) ?? "", TextWrapping = TextWrapping.Wrap,
            FontFamily = DockFonts.UiSemiBold, FontSize = 13,
        });
        // The upgrade button is offered only when the user lacks full access.
        if (!EntitlementManager.Shared.HasFullAccess)
        {
            body.Children.Add(ButtonFor("Upgrade…", () =>
            {
                ShowSubscriptionModalOnClose = true;
                Close();
            }));
        }

        var showInTaskbar = new CheckBox { Content = "Show in taskbar", IsChecked = !TaskbarPresence.Hidden, Margin = new Thickness(0, 16, 0, 0) };
        showInTaskbar.Click += (_, _) =>
        {
            // The preference stores the inverse of the box as "True" or "False" text, so a checked
            // box writes "False"; ApplyToAll is called right after to act on the stored value.
            Preferences.Set("hideFromTaskbar", (showInTaskbar.IsChecked != true).ToString());
            TaskbarPresence.ApplyToAll();
        };
        body.Children.Add(showInTaskbar);

        var launchAtLogin = new CheckBox { Content = "Launch at login", IsChecked = StartupManager.IsLaunchAtLoginEnabled(), Margin = new Thickness(0, 8, 0, 0) };
        // An indeterminate box (IsChecked null) counts as off.
        launchAtLogin.Click += (_, _) => StartupManager.SetLaunchAtLogin(launchAtLogin.IsChecked == true);
        body.Children.Add(launchAtLogin);

        // The feedback window is owned by this one and shown modally, so the settings window waits
        // until it closes.
        body.Children.Add(ButtonFor("Send feedback…", () => new FeedbackWindow { Owner = this }.ShowDialog()));
        if (AuthManager.Shared.IsSignedIn)
        {
            body.Children.Add(ButtonFor("Sign out", () =>
            {
                AuthManager.Shared.SignOut();
                Close();
            }));
        }
        Content = body;
    }

    /// <summary>
    /// Gives every action button the same left-aligned layout with a 16-pixel top gap and runs the
    /// given action on each click.
    /// </summary>
    private static Button ButtonFor(string text, Action onClick)
    {
        var button = new Button { Content = text, Padding = new Thickness(12, 6, 12, 6), Margin = new Thickness(0, 16, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
        button.Click += (_, _) => onClick();
        return button;
    }
}
