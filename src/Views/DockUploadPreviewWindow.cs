/*
 * Builds a borderless, transparent, topmost window that previews one uploaded video and offers
 * delete, playlist and set/remove-wallpaper actions below it. Open fills the shared thumbnail,
 * title and primary-label controls from a UserVideo and stores it in _video. Each action handler
 * reads _video when clicked and does nothing while it is null. Apart from playlist toggles, which
 * are written straight to PlaylistLibrary.Shared, the actions do no work themselves: they call
 * Dismiss and raise an event for the owner. Dismiss hides the window rather than closing it, so a
 * later Open can show it again.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using DORDEDOR.Engine;
using DORDEDOR.Models;
using WpfImage = System.Windows.Controls.Image;
using WpfOrientation = System.Windows.Controls.Orientation;
using WpfPath = System.Windows.Shapes.Path;
using WpfRectangle = System.Windows.Shapes.Rectangle;

namespace DORDEDOR.Views;

// The dock center preview for an uploaded video: its thumbnail in a small frame, its name
// over the bottom, an action row underneath (delete · playlist · SET AS WALLPAPER/REMOVE
// WALLPAPER), and the playlist popover beside it. ESC dismisses the window.
public sealed class DockUploadPreviewWindow : Window
{
    /// <summary>
    /// Assigned in the constructor before BuildComposition runs, because BuildActionRow adds this
    /// pill to the row and the set-wallpaper ending animation plays on it.
    /// </summary>
    private readonly Border _primary;

    private readonly WpfImage _still = new()
    {
        Stretch = Stretch.UniformToFill,
    };
    private readonly TextBlock _title = new();
    private readonly DockPlaylistPopover _playlists = new();
    private readonly TextBlock _primaryLabel = new();
    /// <summary>
    /// While its Active flag is set, primary clicks are ignored; Open and Dismiss both cancel it so
    /// a stale ending never finishes on a newly opened video.
    /// </summary>
    private readonly DockSetEnding _ending = new();

    /// <summary>
    /// Null until the first Open; Dismiss leaves it set, so handlers still see the last video after
    /// a hide.
    /// </summary>
    private UserVideo? _video;

    public DockUploadPreviewWindow()
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        ResizeMode = ResizeMode.NoResize;
        Topmost = true;
        // The window appears without taking focus, and the extended style set below keeps later
        // clicks from activating it either; Open activates it so Escape reaches it.
        ShowActivated = false;
        WindowStartupLocation = WindowStartupLocation.Manual;
        Title = "DORDEDOR";
        // The native handle exists only from SourceInitialized, so the extended style is applied
        // here: WS_EX_NOACTIVATE stops clicks from activating the window and WS_EX_TOOLWINDOW
        // keeps it out of the taskbar and Alt+Tab.
        SourceInitialized += (_, _) =>
        {
            int exStyle = GetWindowLong(
                new System.Windows.Interop.WindowInteropHelper(this).Handle, GWL_EXSTYLE);
            SetWindowLong(
                new System.Windows.Interop.WindowInteropHelper(this).Handle,
                GWL_EXSTYLE,
                exStyle | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW);
        };

        // Runs once here; Open does not re-place the window.
        Place();

        _primary = BuildPrimary();

        Content = BuildComposition();

        _playlists.PlaylistToggled += OnPlaylistToggled;
        // The preview is hidden before the event is raised.
        _playlists.NewPlaylistRequested += () =>
        {
            Dismiss();
            NewPlaylistRequested?.Invoke();
        };

        // PreviewKeyDown tunnels from the window down, so Escape is caught before any child
        // control sees it; marking it handled stops further routing.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                Dismiss();
            }
        };
    }

    public event Action<UserVideo>? SetRequested;
    public event Action? SetFinished;
    public event Action? RemoveRequested;
    public event Action<UserVideo>? DeleteRequested;
    public event Action? NewPlaylistRequested;

    /// <summary>
    /// onDesktop picks the label, and the label text later picks the primary action: true gives
    /// "REMOVE WALLPAPER", whose click raises RemoveRequested, and false gives "SET AS WALLPAPER",
    /// whose click raises SetRequested.
    /// </summary>
    public void Open(UserVideo video, bool onDesktop)
    {
        _ending.Cancel();
        _video = video;
        _title.Text = video.FileName.ToUpperInvariant();
        _still.Source = LoadThumbnail(video);
        _primaryLabel.Text = onDesktop ? "REMOVE WALLPAPER" : "SET AS WALLPAPER";

        if (!IsVisible)
        {
            Show();
        }
        // A no-activate window gets no keys unless activated, and Escape is handled here.
        Activate();
    }

    /// <summary>
    /// Does nothing while hidden. Otherwise it cancels the ending and closes the popover so neither
    /// is still running when the window is next opened.
    /// </summary>
    public void Dismiss()
    {
        if (!IsVisible)
        {
            return;
        }

        _ending.Cancel();
        _playlists.Close();
        Hide();
    }

    // Loads the upload's thumbnail; null when it is missing or unreadable.
    private static BitmapImage? LoadThumbnail(UserVideo video)
    {
        string? path = video.ThumbnailPath;

        // With no thumbnail the image source is null and the frame's panel background shows
        // through.
        if (path is null || !File.Exists(path))
        {
            return null;
        }

        try
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.UriSource = new Uri(path);
            // OnLoad decodes the whole file during EndInit, so no file handle stays open
            // afterwards. Read or decode errors are thrown there and land in the catch.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.EndInit();
            return bitmap;
        }
        catch
        {
            return null;
        }
    }

    private UIElement BuildComposition()
    {
        var stack = new StackPanel();

        // Fixed 880-wide card whose height comes from DockPreviewLayout.CardHeight. ClipToBounds
        // with the 18 corner radius trims the thumbnail to the frame.
        var frame = new Border
        {
            Width = 880,
            Height = DockPreviewLayout.CardHeight,
            CornerRadius = new CornerRadius(18),
            ClipToBounds = true,
            BorderThickness = new Thickness(1),
            BorderBrush = Resource("IxnotroLineHiBrush", Color.FromArgb(0x2E, 0xFF, 0xFF, 0xFF)),
            Background = Resource(
                "IxnotroBgPanelBrush", Color.FromArgb(0xBD, 0x0A, 0x0F, 0x14)),
            Effect = new DropShadowEffect
            {
                Color = Colors.Black,
                Opacity = 0.56,
                BlurRadius = 27,
                ShadowDepth = 9,
                Direction = 270,
            },
            Child = BuildFrameContent(),
        };

        stack.Children.Add(frame);
        stack.Children.Add(BuildActionRow());

        // The stack and the popover share one grid cell, so the popover draws over the preview
        // instead of taking layout space.
        var root = new Grid
        {
            Margin = new Thickness(80),
        };
        root.Children.Add(stack);
        root.Children.Add(_playlists);

        return root;
    }

    private UIElement BuildFrameContent()
    {
        // The thumbnail fills the frame; the name sits over a bottom scrim.
        var content = new Grid();
        content.Children.Add(_still);

        // A 160-high scrim fades from fully transparent at its top to 0xCC black at the bottom,
        // behind the name text.
        content.Children.Add(new Border
        {
            VerticalAlignment = VerticalAlignment.Bottom,
            Height = 160,
            Background = new LinearGradientBrush(
                Color.FromArgb(0x00, 0x00, 0x00, 0x00),
                Color.FromArgb(0xCC, 0x00, 0x00, 0x00),
                new Point(0.5, 0d),
                new Point(0.5, 1d)),
        });

        // Falls back to DockFonts.UiLight when the resource is missing or is not a FontFamily.
        _title.FontFamily = Resource<FontFamily>("IxnotroTitleFontLight") ?? DockFonts.UiLight;
        _title.FontSize = 38;
        _title.Foreground = Brushes.White;
        _title.TextTrimming = TextTrimming.CharacterEllipsis;

        var nameStack = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Bottom,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(32, 0, 32, 26),
        };

        nameStack.Children.Add(_title);
        nameStack.Children.Add(new TextBlock
        {
            Text = "YOUR VIDEO",
            FontFamily = DockFonts.UiSemiBold,
            FontSize = 10,
            Foreground = Resource("IxnotroVioletBrush", Color.FromRgb(0xA7, 0x8B, 0xFA)),
            Margin = new Thickness(0, 6, 0, 0),
        });

        content.Children.Add(nameStack);

        return content;
    }

    private void Place()
    {
        // The window's position and size come entirely from DockPreviewLayout.HostBounds applied
        // to the current work area.
        Rect host = DockPreviewLayout.HostBounds(SystemParameters.WorkArea, 44);
        Left = host.Left;
        Top = host.Top;
        Width = host.Width;
        Height = host.Height;
    }

    private UIElement BuildActionRow()
    {
        var row = new StackPanel
        {
            Orientation = WpfOrientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 12, 0, 0),
        };

        // _video is copied into a local before Dismiss, so DeleteRequested receives the same video
        // that was checked for null.
        row.Children.Add(Circle("\uE74D", "Delete this video", () =>
        {
            UserVideo? video = _video;
            if (video is not null)
            {
                Dismiss();
                DeleteRequested?.Invoke(video);
            }
        }));

        row.Children.Add(Circle("\uE8FD", "Add to a playlist", OpenPlaylistPopover));

        row.Children.Add(_primary);

        return row;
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
            Width = 220,
            Height = 44,
            CornerRadius = new CornerRadius(22),
            Margin = new Thickness(10, 0, 0, 0),
            Cursor = Cursors.Hand,
            Background = Resource(
                "IxnotroGradientPrimary", Color.FromRgb(0x0E, 0xA5, 0xE9)),
            Child = _primaryLabel,
        };

        pill.MouseLeftButtonUp += (_, e) =>
        {
            e.Handled = true;
            UserVideo? video = _video;

            // Blocks repeat clicks while the ending plays, so SetRequested is raised at most once
            // per run.
            if (video is null || _ending.Active)
            {
                return;
            }

            // Text is set by Open before any video exists to click on. "REMOVE WALLPAPER" matches
            // this prefix; "SET AS WALLPAPER" does not.
            if (_primaryLabel.Text!.StartsWith("REMOVE", StringComparison.Ordinal))
            {
                Dismiss();
                RemoveRequested?.Invoke();
                return;
            }

            // SetRequested fires at the start of the animation, while Dismiss and SetFinished wait
            // for the ending's completion callback; the popover is closed first so it does not
            // cover the animation.
            _playlists.Close();
            SetRequested?.Invoke(video);
            _ending.Play(_primary, () =>
            {
                Dismiss();
                SetFinished?.Invoke();
            });
        };

        return pill;
    }

    /// <summary>
    /// A 44x44 round button that draws a Segoe MDL2 Assets glyph and calls onClick on left-button
    /// release.
    /// </summary>
    private Border Circle(string glyph, string tooltip, Action onClick)
    {
        var circle = new Border
        {
            Width = 44,
            Height = 44,
            CornerRadius = new CornerRadius(22),
            Margin = new Thickness(0, 0, 8, 0),
            Cursor = Cursors.Hand,
            ToolTip = tooltip,
            Background = Resource(
                "IxnotroBgPanelBrush", Color.FromArgb(0xBD, 0x0A, 0x0F, 0x14)),
            BorderThickness = new Thickness(1),
            BorderBrush = Resource(
                "IxnotroLineBrush", Color.FromArgb(0x1A, 0xFF, 0xFF, 0xFF)),
            Child = new TextBlock
            {
                Text = glyph,
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 14,
                Foreground = Resource(
                    "IxnotroTextBrush", Color.FromArgb(0xEB, 0xFF, 0xFF, 0xFF)),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };

        circle.MouseLeftButtonUp += (_, e) =>
        {
            // Marking the event handled stops it from bubbling to the frame and window beneath.
            e.Handled = true;
            onClick();
        };

        return circle;
    }

    private void OpenPlaylistPopover()
    {
        UserVideo? video = _video;

        if (video is null)
        {
            return;
        }

        // The popover rows are rebuilt from the current playlist list on every call, so reopening
        // reflects any change just made.
        var reference = new PlaylistItemRef(PlaylistItemRef.KindUserVideo, video.Id);
        _playlists.Open(DockPlaylistRows.Build(PlaylistLibrary.Shared.Playlists, reference));
    }

    private void OnPlaylistToggled(string playlistId)
    {
        UserVideo? video = _video;
        // The playlist is looked up only when a video is loaded; an unknown id or no video leaves
        // everything unchanged.
        Playlist? playlist = video is not null ? PlaylistLibrary.Shared.ById(playlistId) : null;

        if (playlist is null)
        {
            return;
        }

        var reference = new PlaylistItemRef(PlaylistItemRef.KindUserVideo, video!.Id);

        // Acts as a toggle. If Remove finds the reference it is taken out; if Remove returns false
        // the reference was absent, so it is added.
        if (!playlist.Items.Remove(reference))
        {
            playlist.Items.Add(reference);
        }

        // The change is saved before the popover reopens, so the rebuilt rows read the updated
        // playlist.
        PlaylistLibrary.Shared.Upsert(playlist);
        OpenPlaylistPopover();
    }

    /// <summary>
    /// Returns the themed brush, or a new solid brush of the fallback colour when there is no
    /// Application or the key is missing or not a Brush.
    /// </summary>
    private static Brush Resource(string key, Color fallback)
    {
        if (System.Windows.Application.Current?.TryFindResource(key) is Brush brush)
        {
            return brush;
        }

        return new SolidColorBrush(fallback);
    }

    /// <summary>
    /// Yields null when the key is missing or of another type; callers supply their own fallback.
    /// </summary>
    private static T? Resource<T>(string key) where T : class
    {
        return System.Windows.Application.Current?.TryFindResource(key) as T;
    }

    /// <summary>
    /// Win32 values: the index of the extended window style plus the no-activate and tool-window
    /// style bits combined in SourceInitialized.
    /// </summary>
    private const int GWL_EXSTYLE = -20;
    private const int WS_EX_NOACTIVATE = 0x08000000;
    private const int WS_EX_TOOLWINDOW = 0x00000080;

    /// <summary>
    /// Read and write the extended style on the window's native handle.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);
}
