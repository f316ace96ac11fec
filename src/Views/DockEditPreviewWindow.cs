using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DORDEDOR.Cache;
using DORDEDOR.Models;
using WpfImage = System.Windows.Controls.Image;

namespace DORDEDOR.Views;

/// <summary>
/// The dock's card for a user-made edit, on the pattern of the upload card: the edit's still, its
/// name, and delete · SET AS WALLPAPER / REMOVE WALLPAPER. It hides rather than closes.
/// </summary>
public sealed class DockEditPreviewWindow : Window
{
    private readonly WpfImage _still = new() { Stretch = Stretch.UniformToFill };
    private readonly TextBlock _title = new();
    private readonly TextBlock _meta = new();
    private readonly TextBlock _primaryLabel = new();
    private readonly Border _primary;
    private readonly DockSetEnding _ending = new();
    private LoopEdit? _edit;
    private bool _onDesktop;
    private bool _setting;

    /// <summary>Performs the set and reports whether it succeeded; App assigns it.</summary>
    public Func<LoopEdit, Task<bool>>? SetRequested { get; set; }
    public event Action? SetFinished;
    public event Action? RemoveRequested;
    public event Action<LoopEdit>? DeleteRequested;

    public DockEditPreviewWindow()
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        ResizeMode = ResizeMode.NoResize;
        Topmost = true;
        WindowStartupLocation = WindowStartupLocation.Manual;
        Title = "DORDEDOR";
        Rect host = DockPreviewLayout.HostBounds(SystemParameters.WorkArea, 44);
        Left = host.Left; Top = host.Top; Width = host.Width; Height = host.Height;

        _primary = BuildPrimary();
        var content = new Grid();
        content.Children.Add(_still);
        content.Children.Add(new Border
        {
            VerticalAlignment = VerticalAlignment.Bottom, Height = 160,
            Background = new LinearGradientBrush(Color.FromArgb(0, 0, 0, 0), Color.FromArgb(0xCC, 0, 0, 0), new Point(0.5, 0), new Point(0.5, 1)),
        });
        _title.FontFamily = DockFonts.UiLight;
        _title.FontSize = 38;
        _title.Foreground = Brushes.White;
        _title.TextTrimming = TextTrimming.CharacterEllipsis;
        _meta.FontFamily = DockFonts.UiSemiBold;
        _meta.FontSize = 10;
        _meta.Margin = new Thickness(0, 6, 0, 0);
        _meta.Foreground = Resource("BvcVioletBrush", Color.FromRgb(0xA7, 0x8B, 0xFA));
        content.Children.Add(new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(32, 0, 32, 26),
            Children = { _title, _meta },
        });
        var frame = new Border
        {
            Width = 880, Height = DockPreviewLayout.CardHeight, CornerRadius = new CornerRadius(18), ClipToBounds = true,
            BorderThickness = new Thickness(1), BorderBrush = Resource("BvcLineHiBrush", Color.FromArgb(0x2E, 0xFF, 0xFF, 0xFF)),
            Background = Resource("BvcBgPanelBrush", Color.FromArgb(0xBD, 0x0A, 0x0F, 0x14)), Child = content,
        };
        var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 12, 0, 0) };
        row.Children.Add(DeleteCircle());
        row.Children.Add(_primary);
        var root = new Grid { Margin = new Thickness(80) };
        // Clicks on the card are handled so they never reach anything behind it.
        root.MouseLeftButtonUp += (_, e) => e.Handled = true;
        root.Children.Add(new StackPanel { Children = { frame, row } });
        Content = root;
        PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) { e.Handled = true; Dismiss(); } };
    }

    /// <summary>Shows the edit; onDesktop makes the pill remove the wallpaper instead of setting it.</summary>
    public void Open(LoopEdit edit, bool onDesktop)
    {
        _ending.Cancel();
        _edit = edit;
        _onDesktop = onDesktop;
        _title.Text = edit.Name.ToUpperInvariant();
        _meta.Text = $"YOUR EDIT · {edit.Look.Name.ToUpperInvariant()} · {edit.SpeedLabel}";
        _still.Source = LoadStill(EditStillCache.PathFor(edit.Id));
        _primaryLabel.Text = onDesktop ? "REMOVE WALLPAPER" : "SET AS WALLPAPER";
        if (!IsVisible) Show();
    }

    /// <summary>Hides the card; a no-op when it is hidden.</summary>
    public void Dismiss()
    {
        if (!IsVisible) return;
        _ending.Cancel();
        Hide();
    }

    private static BitmapImage? LoadStill(string? path)
    {
        if (path is null || !File.Exists(path)) return null;
        try
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.UriSource = new Uri(path);
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.EndInit();
            return bitmap;
        }
        catch { return null; }
    }

    private Border BuildPrimary()
    {
        _primaryLabel.FontFamily = DockFonts.UiSemiBold;
        _primaryLabel.FontSize = 12;
        _primaryLabel.Foreground = Brushes.White;
        _primaryLabel.HorizontalAlignment = HorizontalAlignment.Center;
        _primaryLabel.VerticalAlignment = VerticalAlignment.Center;
        var pill = new Border
        {
            Width = 220, Height = 44, CornerRadius = new CornerRadius(22), Margin = new Thickness(10, 0, 0, 0),
            Cursor = Cursors.Hand, Background = Resource("BvcSkyBrush", Color.FromRgb(0x0E, 0xA5, 0xE9)), Child = _primaryLabel,
        };
        pill.MouseLeftButtonUp += async (_, e) =>
        {
            e.Handled = true;
            if (_edit is not { } edit || _ending.Active || _setting) return;
            if (_onDesktop)
            {
                Dismiss();
                RemoveRequested?.Invoke();
                return;
            }
            // The set runs first; the ending plays only once it succeeded, and a failure leaves
            // the card open (App reports it).
            _setting = true;
            _primaryLabel.Text = "SETTING…";
            bool ok;
            try { ok = await MaterializeAsync(edit) && SetRequested is { } set && await set(edit); }
            finally { _setting = false; }
            if (!ok) { _primaryLabel.Text = "SET AS WALLPAPER"; return; }
            _ending.Play(_primary, () =>
            {
                Dismiss();
                SetFinished?.Invoke();
            });
        };
        return pill;
    }

    /// <summary>
    /// Renders an edit that is not on disk (its render failed or never ran), with the render's
    /// progress on the pill; false, with the render's error shown, when it fails again.
    /// </summary>
    private async Task<bool> MaterializeAsync(LoopEdit edit)
    {
        if (LoopEditLibrary.Shared.IsMaterialized(edit.Id)) return true;
        // Raised on the render's thread, for every edit's render.
        void ShowProgress(string editId)
        {
            if (editId == edit.Id) Dispatcher.InvokeAsync(() =>
            {
                if (_setting && _edit == edit)
                    _primaryLabel.Text = $"RENDERING {(int)Math.Round(LoopEditLibrary.Shared.RenderState(edit.Id).Progress * 100)}%";
            });
        }
        LoopEditLibrary.Shared.RenderChanged += ShowProgress;
        try
        {
            await LoopEditLibrary.Shared.MaterializeAsync(edit);
            _primaryLabel.Text = "SETTING…";
            return true;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"[DockEditPreviewWindow] render failed: {ex.Message}");
            NoticeDialog.Show("This version didn't finish rendering.", LoopEditLibrary.Shared.RenderState(edit.Id).Error ?? ex.Message);
            return false;
        }
        finally { LoopEditLibrary.Shared.RenderChanged -= ShowProgress; }
    }

    private Border DeleteCircle()
    {
        var circle = new Border
        {
            Width = 44, Height = 44, CornerRadius = new CornerRadius(22), Cursor = Cursors.Hand, ToolTip = "Delete this version",
            Background = Resource("BvcBgPanelBrush", Color.FromArgb(0xBD, 0x0A, 0x0F, 0x14)),
            BorderThickness = new Thickness(1), BorderBrush = Resource("BvcLineBrush", Color.FromArgb(0x1A, 0xFF, 0xFF, 0xFF)),
            Child = new TextBlock
            {
                Text = "\uE74D", FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 14, Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            },
        };
        circle.MouseLeftButtonUp += (_, e) =>
        {
            e.Handled = true;
            if (_edit is { } edit) DeleteRequested?.Invoke(edit);
        };
        return circle;
    }

    private static Brush Resource(string key, Color fallback) =>
        Application.Current?.TryFindResource(key) as Brush ?? new SolidColorBrush(fallback);
}
