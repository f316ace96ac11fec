/*
 * Shows a single sign-in window, sized to its LoginPage content, and runs a one-shot continuation
 * once the shared AuthManager reports a signed-in state. Open reuses an already loaded instance
 * through ShowSingle. The constructor subscribes to StateChanged, and OnSurfaceClosed unsubscribes
 * and clears the static slot so the next Open builds a fresh window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DORDEDOR.Auth;

namespace DORDEDOR.Views;

public sealed class DockSignInWindow : DockSurfaceWindow
{
    static DockSignInWindow _current;

    public event Action SignedIn;

    public static DockSignInWindow Open() =>
        ShowSingle(ref _current, () => new DockSignInWindow());

    /// <summary>
    /// Assigning the event replaces any handler left by an earlier OpenThen on the same reused
    /// window.
    /// </summary>
    public static void OpenThen(Action next) => Open().SignedIn = next;

    readonly LoginPage _page;

    private DockSignInWindow() : this(BuildPage()) { }

    private DockSignInWindow(LoginPage page) : base(page, coversScreen: false)
    {
        _page = page;
        Title = "DORDEDOR Sign In";
        AuthManager.Shared.StateChanged += OnAuthStateChanged;
        Root.Children.Add(BuildCloseButton());
        _page.OfferNotNow(Close);
    }

    static LoginPage BuildPage() => new() { Background = Brushes.Transparent };

    UIElement BuildCloseButton()
    {
        var glyph = new TextBlock
        {
            Text = "✕", FontSize = 13,
            Foreground = Application.Current?.TryFindResource("BvcMutedBrush") as Brush ?? Brushes.Gray,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var hit = new Border
        {
            Width = 40, Height = 40, Background = Brushes.Transparent,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 2, 6, 0), Cursor = Cursors.Hand,
            ToolTip = "Close", Child = glyph,
        };
        // Marking the click handled keeps it from reaching the page beneath before the window
        // closes.
        hit.MouseLeftButtonUp += (_, e) => { e.Handled = true; Close(); };
        return hit;
    }

    /// <summary>
    /// Invoke runs the check on the window's dispatcher thread. SignedIn is copied and cleared
    /// before Close so the continuation runs at most once. It runs only after this window has
    /// closed.
    /// </summary>
    void OnAuthStateChanged() => Dispatcher.Invoke(() =>
    {
        if (!AuthManager.Shared.IsSignedIn) return;
        var next = SignedIn;
        SignedIn = null;
        Close();
        next?.Invoke();
    });

    protected override void OnSurfaceClosed()
    {
        AuthManager.Shared.StateChanged -= OnAuthStateChanged;
        _current = null;
    }
}
