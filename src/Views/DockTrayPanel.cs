using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using DORDEDOR.Services;
using DORDEDOR.Tray;

namespace DORDEDOR.Views;

/// <summary>
/// The dock's tray surface: a borderless, transparent, always-on-top popover.
/// Singleton: the tray icon shows exactly one panel at a time, and reopening
/// while it is up closes it.
/// </summary>
public sealed class DockTrayPanel : Window
{
    private const double PanelWidth = 330;
    private const double EdgeGap = 8;

    private static DockTrayPanel? _current;
    // The dismissing click deactivates the panel (close) and then reaches the
    // tray icon right after it; that click must not reopen the menu. Remember
    // WHEN this panel closed and let Toggle ignore a click arriving inside
    // the window. Initialized to a far-past sentinel so an idle tray's first
    // click opens.
    private static long _lastDeactivatedCloseTicks = long.MinValue / 2;
    public const long SameClickWindowMs = 400;

    private bool _closing;

    private readonly DockPerfPanel _perf;
    private readonly StackPanel _rows;
    private readonly Dictionary<TrayMenuCommand, FrameworkElement> _commandRows = new();
    private readonly StackPanel _positions;

    // Marks the panel as closing so the deactivation it causes is ignored.
    protected override void OnClosing(CancelEventArgs e)
    {
        _closing = true;
        base.OnClosing(e);
    }

    private DockTrayPanel(TrayPanelActions actions)
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.WidthAndHeight;
        Topmost = true;
        // Placed explicitly at the pointer once rendered.
        WindowStartupLocation = WindowStartupLocation.Manual;
        Title = "DORDEDOR";
        // Fade in once placed (placement happens on ContentRendered below).
        Opacity = 0;

        _perf = new DockPerfPanel(
            actions.Sampler,
            actions.Measurement,
            actions.MpvProcesses,
            actions.MeasureRequested,
            actions.AboutPerfRequested);

        _positions = new StackPanel { Visibility = Visibility.Collapsed };
        _rows = new StackPanel { Width = PanelWidth };
        BuildRows(actions);

        var surface = new Border
        {
            Margin = new Thickness(16),
            CornerRadius = new CornerRadius(12),
            Background = Resource("BvcBgPopoverBrush",
                Color.FromArgb(0xF0, 0x0A, 0x0F, 0x14)),
            BorderThickness = new Thickness(1),
            BorderBrush = Resource("BvcCardBorderBrush",
                Color.FromArgb(0x24, 0xFF, 0xFF, 0xFF)),
            Effect = new DropShadowEffect
            {
                Color = Colors.Black,
                Opacity = 0.56,
                BlurRadius = 27,
                ShadowDepth = 9,
                Direction = 270
            },
            Padding = new Thickness(16, 14, 16, 12),
            Child = _rows
        };
        Content = surface;

        // Dismiss on focus loss and Esc. Record WHEN the panel deactivates so
        // the second half of the dismissing click can be told apart from a
        // genuinely new click.
        Deactivated += (_, _) =>
        {
            // Close() itself can deactivate the window. Without this guard, that deactivation
            // would restamp the close time and call Close() again while the window is already
            // closing.
            if (_closing) return;
            _lastDeactivatedCloseTicks = Environment.TickCount64;
            Close();
        };

        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                Close();
            }
        };

        Closed += (_, _) =>
        {
            _perf.StopSampling();
            _current = null;
        };
    }

    /// <summary>True when a deactivation-close happened so recently that
    /// <paramref name="nowTicks"/> is still inside the dismissing click's own
    /// delivery window. Static so the rule is testable without a
    /// live panel.</summary>
    public static bool ReopensOwnDismissingClick(long lastDeactivatedCloseTicks, long nowTicks)
    {
        // Example: a close recorded at tick 10,000 followed by a tray click at 10,250 gives 250
        // ms, which is inside the 400 ms window, so the click is swallowed. The same click at
        // 10,400 gives 400 ms, which is outside the window, so it opens the panel.
        long sinceClose = nowTicks - lastDeactivatedCloseTicks;
        // The difference can be negative only when the clock reading predates the recorded close.
        // A negative value is not treated as a recent close, so the panel opens. With the sentinel
        // start value, the difference is huge and positive, so the panel also opens.
        return sinceClose >= 0 && sinceClose < SameClickWindowMs;
    }

    /// <summary>Show/close toggle — one panel at a time.</summary>
    public static void Toggle(TrayPanelActions actions)
    {
        // IsLoaded is checked rather than null alone, so a panel that was created but has not
        // finished loading is not treated as open. In that case a new panel is built in its place.
        if (_current is { IsLoaded: true })
        {
            _current.Close();
            return;
        }

        // The click that just dismissed the panel by deactivating it must
        // not open a new one.
        if (ReopensOwnDismissingClick(_lastDeactivatedCloseTicks, Environment.TickCount64))
        {
            return;
        }

        var panel = new DockTrayPanel(actions);
        _current = panel;
        // Place the panel at the pointer only once it has rendered, so its
        // measured size is known.
        panel.ContentRendered += (_, _) =>
        {
            panel.PlaceAtPointer();
            // Fade in once placed (avoids a flash at the default position).
            panel.Opacity = 1;
            // Take focus so losing it dismisses the panel.
            panel.Activate();
            panel._perf.StartSampling();
        };
        panel.Show();
    }

    /// <summary>Centres the panel horizontally on the pointer with its bottom
    /// edge at the pointer, clamped into the desktop work area.</summary>
    private void PlaceAtPointer()
    {
        // The layout is forced first so that ActualWidth and ActualHeight hold measured values
        // before they are used in the clamp.
        UpdateLayout();
        Rect work = SystemParameters.WorkArea;
        Point pointerDip = PointerInDips();

        // The left edge is clamped to within EdgeGap of the work area's sides. This assumes the
        // panel plus both gaps fits inside the work area, because Math.Clamp throws when its
        // minimum exceeds its maximum.
        double left = Math.Clamp(pointerDip.X - ActualWidth / 2, work.Left + EdgeGap, work.Right - ActualWidth - EdgeGap);
        double top = Math.Clamp(pointerDip.Y - ActualHeight, work.Top + EdgeGap, work.Bottom - ActualHeight - EdgeGap);
        Left = left;
        Top = top;
    }

    private Point PointerInDips()
    {
        // MousePosition is in physical screen pixels; WPF works in DIPs.
        var pointer = System.Windows.Forms.Control.MousePosition;
        var source = PresentationSource.FromVisual(this);
        if (source?.CompositionTarget != null)
        {
            // At 150% scaling, a device pointer at (1500, 900) maps to (1000, 600) DIPs.
            return source.CompositionTarget.TransformFromDevice.Transform(
                new Point(pointer.X, pointer.Y));
        }
        // Without a composition target, the pixel values are returned unscaled. They match DIPs
        // only at 100% scaling.
        return new Point(pointer.X, pointer.Y);
    }

    private void BuildRows(TrayPanelActions actions)
    {
        foreach (TrayMenuEntry entry in TrayMenuPlan.Entries)
        {
            switch (entry.Kind)
            {
                case TrayMenuItemKind.Separator:
                    _rows.Children.Add(Divider());
                    break;
                case TrayMenuItemKind.WordmarkHeader:
                    _rows.Children.Add(Wordmark());
                    break;
                case TrayMenuItemKind.AccountRow:
                    // Non-interactive account status line in muted text.
                    _rows.Children.Add(AccountRow());
                    break;
                case TrayMenuItemKind.PerfBlock:
                    _rows.Children.Add(_perf);
                    break;
                case TrayMenuItemKind.Submenu:
                    _rows.Children.Add(SubmenuRow(entry, actions));
                    // The positions list is added directly after its submenu row, so it expands in
                    // place beneath that row. It starts collapsed.
                    _rows.Children.Add(_positions);
                    break;
                case TrayMenuItemKind.Command:
                    FrameworkElement row = CommandRow(entry, actions);
                    // Command entries must carry a command. A repeated command replaces the
                    // earlier dictionary entry, so only the last row with that command is tracked
                    // for visibility.
                    _commandRows[entry.Command!.Value] = row;
                    _rows.Children.Add(row);
                    break;
            }
        }

        // This runs once, at construction. An entitlement change while the panel is open is not
        // reflected until the panel is reopened.
        ApplyRowVisibility();
    }

    /// <summary>The upgrade row hides once the entitlement holds full
    /// access.</summary>
    private void ApplyRowVisibility()
    {
        if (_commandRows.TryGetValue(TrayMenuCommand.Upgrade, out FrameworkElement? upgradeRow))
        {
            upgradeRow.Visibility = TrayMenuPlan.ShowsUpgrade(EntitlementManager.Shared.HasFullAccess)
                ? Visibility.Visible
                : Visibility.Collapsed;
        }
    }

    // ----- Chrome -----

    private UIElement Wordmark() => new DockTrackedText
    {
        Text = "S C R Y R".Replace(" ", string.Empty),
        FontFamily = Resource<FontFamily>("BvcTitleFontLight") ?? DockFonts.UiLight,
        FontSize = 15,
        Tracking = 7.5,
        Foreground = Resource("BvcTextBrush",
            Color.FromArgb(0xEB, 0xFF, 0xFF, 0xFF)),
        Margin = new Thickness(0, 0, 0, 4)
    };

    private UIElement AccountRow()
    {
        string? line = AccountStatus.TrayLine(AccountStatus.Current());
        return new TextBlock
        {
            Text = line ?? string.Empty,
            FontFamily = DockFonts.Ui,
            FontSize = 12,
            Foreground = Resource("BvcMutedBrush",
                Color.FromArgb(0xA3, 0xFF, 0xFF, 0xFF)),
            Margin = new Thickness(0, 4, 0, 4),
            Visibility = line == null ? Visibility.Collapsed : Visibility.Visible
        };
    }

    private FrameworkElement CommandRow(TrayMenuEntry entry, TrayPanelActions actions)
    {
        // Each command closes the panel then runs its action.
        return Row(entry.Label, onClick: () =>
        {
            // The panel closes before the action runs, so an action that opens other UI does not
            // have to contend with this topmost popover.
            Close();
            actions.Invoke(entry.Command!.Value);
        });
    }

    private FrameworkElement SubmenuRow(TrayMenuEntry entry, TrayPanelActions actions)
    {
        // The current edge is read once, when the panel is built. The checkmark reflects the saved
        // edge at that moment.
        BuildPositions(actions);
        return Row(entry.Label + "  ›", onClick: () =>
        {
            _positions.Visibility = _positions.Visibility == Visibility.Visible
                ? Visibility.Collapsed
                : Visibility.Visible;
        });
    }

    private void BuildPositions(TrayPanelActions actions)
    {
        DockEdge current = DockPlacement.LoadEdge();
        foreach (DockEdge anchor in TrayMenuPlan.Positions)
        {
            // Unselected labels get five spaces so their text lines up with the width taken by the
            // checkmark and its two spaces.
            bool selected = TrayMenuPlan.IsCurrent(anchor, current);
            _positions.Children.Add(Row(
                (selected ? "✓  " : "     ") + TrayMenuPlan.PositionLabel(anchor),
                onClick: () =>
                {
                    Close();
                    actions.DockEdgeRequested(anchor);
                },
                indent: 14));
        }
    }

    private FrameworkElement Row(string label, Action onClick, double indent = 0)
    {
        var text = new TextBlock
        {
            Text = label,
            FontFamily = DockFonts.Ui,
            FontSize = 13,
            Foreground = Resource("BvcTextBrush",
                Color.FromArgb(0xEB, 0xFF, 0xFF, 0xFF)),
            VerticalAlignment = VerticalAlignment.Center
        };

        var row = new Border
        {
            Padding = new Thickness(8 + indent, 7, 8, 7),
            CornerRadius = new CornerRadius(6),
            Background = Brushes.Transparent,
            Cursor = Cursors.Hand,
            Child = text
        };

        Brush hover = Resource("BvcBgGlassHiBrush",
            Color.FromArgb(0x14, 0xFF, 0xFF, 0xFF));
        row.MouseEnter += (_, _) => row.Background = hover;
        row.MouseLeave += (_, _) => row.Background = Brushes.Transparent;
        row.MouseLeftButtonUp += (_, e) =>
        {
            // Marking the click handled stops it from bubbling up to parent rows or the window.
            e.Handled = true;
            onClick();
        };

        return row;
    }

    private UIElement Divider() => new Border
    {
        Height = 1,
        Margin = new Thickness(0, 6, 0, 6),
        Background = Resource("BvcLineBrush",
            Color.FromArgb(0x1A, 0xFF, 0xFF, 0xFF))
    };

    private static Brush Resource(string key, Color fallback)
    {
        // Each theme key falls back to a built-in colour, so the panel still renders when no
        // application or resource is present.
        if (Application.Current?.TryFindResource(key) is Brush brush)
        {
            return brush;
        }
        return new SolidColorBrush(fallback);
    }

    private static T? Resource<T>(string key) where T : class =>
        Application.Current?.TryFindResource(key) as T;
}
