/*
 * Shows one playlist as a floating card above the desktop. The card has cover art, a title and
 * meta line, item chips, and play, edit, delete and remove controls. A static helper places small
 * popover menus over a circular trigger. `Open` records the playlist id, and `Render` binds the
 * chrome and controls from the library's current copy and starts a cover load. The library and
 * engine `Changed` events re-render or re-sync the open card on the UI thread. Play presses pass
 * through a request counter and a clip prefetch before the engine is activated, so a later press
 * or a delete cancels an earlier one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using DORDEDOR.Cache;
using DORDEDOR.Engine;
using DORDEDOR.Models;
using DORDEDOR.Services;
using DORDEDOR.Utilities;

namespace DORDEDOR.Views
{
    /// <summary>
    /// A borderless, transparent, topmost window that never takes focus. It is hidden rather than
    /// closed on dismiss, so one instance can be reopened for any playlist.
    /// </summary>
    public sealed class DockPlaylistWindow : Window
    {
        /// <summary>
        /// Win32 extended-style index and flags, OR-ed into the window's existing style once its
        /// handle exists.
        /// </summary>
        private const int GWL_EXSTYLE = -20;
        private const int WS_EX_NOACTIVATE = 0x08000000;
        private const int WS_EX_TOOLWINDOW = 0x00000080;

        [DllImport("user32.dll")] private static extern int GetWindowLong(IntPtr hWnd, int nIndex);
        [DllImport("user32.dll")] private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        private readonly Canvas _canvas = new Canvas();
        private readonly Border _card;
        private readonly Image _cover;
        private readonly DockPreviewChrome _chrome = new DockPreviewChrome();
        private readonly DockPlaylistControls _controls = new DockPlaylistControls();
        /// <summary>
        /// The only link to the shown playlist. Every action re-reads it through `Current()`, so an
        /// edit made elsewhere is seen. It is null after a delete.
        /// </summary>
        private string _playlistId;
        /// <summary>
        /// Makes a second `PrefetchAsync` call that starts while one is running return at once,
        /// without waiting for it.
        /// </summary>
        private bool _prefetching;
        /// <summary>
        /// Bumped on every play or stop press and compared again after the awaits. For example,
        /// press play (request 1) and then stop (request 2) during the downloads: request 1 sees 1
        /// != 2 and never activates.
        /// </summary>
        private int _playRequest;
        /// <summary>
        /// The item whose art is shown or loading. `LoadCoverAsync` uses it to skip reloading the
        /// same art and to drop a late image.
        /// </summary>
        private PlaylistItemRef _coverItem;

        public event Action<Playlist> EditRequestedFor;
        public event Action<DockLockedEntry> LockedFeatureBlocked;

        /// <summary>
        /// Builds the visual tree, wires the control events and subscribes to the shared engine and
        /// library. Those subscriptions are only removed in `OnClosed`, not on `Dismiss`.
        /// </summary>
        public DockPlaylistWindow()
        {
            Title = "DORDEDOR Playlist";
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            // Together with `WS_EX_NOACTIVATE` set in `OnSourceInitialized`, showing or clicking
            // the card leaves focus in the previous window.
            ShowActivated = false;
            ShowInTaskbar = false;
            ResizeMode = ResizeMode.NoResize;
            Topmost = true;
            WindowStartupLocation = WindowStartupLocation.Manual;
            // The Win32 handle needed for the extended styles exists only from `SourceInitialized`
            // on.
            SourceInitialized += OnSourceInitialized;

            _cover = new Image { Stretch = Stretch.UniformToFill };
            var artStack = new Grid();
            artStack.Children.Add(_cover);
            artStack.Children.Add(_chrome);

            // The inner border paints the panel and a tight shadow. The outer transparent `_card`
            // adds a wider, darker shadow, so the two are layered.
            var cardBorder = new Border
            {
                CornerRadius = new CornerRadius(18),
                BorderThickness = new Thickness(1),
                BorderBrush = Resource<Brush>("BvcLineHiBrush") ?? new SolidColorBrush(Color.FromArgb(46, 255, 255, 255)),
                Background = Resource<Brush>("BvcBgPanelBrush") ?? Brushes.Black,
                Effect = new DropShadowEffect { Color = Colors.Black, Opacity = 0.30, BlurRadius = 7, ShadowDepth = 3, Direction = 270, RenderingBias = RenderingBias.Performance },
                Child = artStack
            };
            // Clips the cover and chrome to the same 18 radius as the border, so square image
            // corners do not show past it.
            RoundedClip.Apply(artStack, 18);

            _card = new Border
            {
                Width = 880,
                Height = DockPreviewLayout.CardHeight,
                CornerRadius = new CornerRadius(18),
                Background = Brushes.Transparent,
                Effect = new DropShadowEffect { Color = Colors.Black, Opacity = 0.56, BlurRadius = 27, ShadowDepth = 9, Direction = 270, RenderingBias = RenderingBias.Performance },
                Child = cardBorder
            };

            _canvas.Children.Add(_card);
            _canvas.Children.Add(_controls);

            var host = new Grid { Background = Brushes.Transparent };
            host.Children.Add(_canvas);
            // A left click that reaches the host grid hides the window.
            host.MouseLeftButtonUp += OnBackdropClicked;
            Content = host;

            _chrome.CloseRequested += () => Dismiss();
            _controls.DeleteConfirmed += OnDeleteConfirmed;
            _controls.EditRequested += OnEditRequested;
            _controls.PlayToggleRequested += OnPlayToggleRequested;
            _controls.RemoveRequested += OnRemoveRequested;

            PlaylistEngine.Shared.Changed += OnEngineChanged;
            PlaylistLibrary.Shared.Changed += OnLibraryChanged;

            // Positions the window before the first `Open`. `Open` repeats this so a changed work
            // area is picked up.
            Layout();
            Closed += OnClosed;
        }

        /// <summary>
        /// Clears the cover only when the playlist changes. Reopening the same playlist keeps its
        /// art, and `LoadCoverAsync` then returns early instead of reloading.
        /// </summary>
        public void Open(Playlist playlist)
        {
            if (_playlistId != playlist.Id)
            {
                _coverItem = null;
                _cover.Source = null;
            }
            _playlistId = playlist.Id;
            Layout();
            Render(playlist);
            // A visible window is re-rendered in place, not shown again.
            if (!IsVisible) Show();
        }

        public void Dismiss()
        {
            // Disarms a pending delete confirmation, so it is not still armed when the card is
            // next opened.
            _controls.DisarmDelete();
            Hide();
        }

        // ---------------- Items -> chips ----------------

        private static DockPlaylistSources Sources()
        {
            // One lookup per item kind, each returning null when the id no longer resolves. Import
            // thumbnails are used only if the file exists, and edits borrow their source loop's
            // thumbnail.
            return new DockPlaylistSources
            {
                Loop = id =>
                {
                    var l = LoopCatalog.Shared.LoopById(id);
                    return l == null ? null : new DockPlaylistItemInfo(l.Name, l.ThumbnailUrl, null);
                },
                Import = id =>
                {
                    var v = UserVideoLibrary.Shared.Videos.FirstOrDefault(x => x.Id == id);
                    if (v == null) return null;
                    return new DockPlaylistItemInfo(v.FileName, null,
                        v.ThumbnailPath != null && System.IO.File.Exists(v.ThumbnailPath) ? v.ThumbnailPath : null);
                },
                Edit = id =>
                {
                    var e = LoopEditLibrary.Shared.ById(id);
                    if (e == null) return null;
                    var src = LoopCatalog.Shared.LoopById(e.SourceLoopId);
                    return new DockPlaylistItemInfo(e.Name, src?.ThumbnailUrl, null);
                }
            };
        }

        private void Render(Playlist playlist)
        {
            // `rotating` is computed only when this playlist is the engine's active one; otherwise
            // no chip is marked as now playing.
            var chips = DockPlaylistItems.Chips(playlist.Items, Sources());
            int? rotating = PlaylistEngine.Shared.ActivePlaylistId == playlist.Id
                ? DockPlaylistItems.RotatingIndex(playlist.Items, PlaylistEngine.Shared.NowPlaying)
                : null;
            _chrome.Bind(
                DockPlaylistText.Meta(playlist.Items.Count, playlist.FrequencyMinutes, playlist.Shuffle, playlist.Crossfade),
                DockPreviewText.Title(playlist.Name), null, false);
            _controls.Bind(chips, rotating);
            _controls.SetPlaying(PlaylistEngine.Shared.ActivePlaylistId == playlist.Id);
            // Fire-and-forget: the render does not wait for art, and `LoadCoverAsync` logs its own
            // failures.
            _ = LoadCoverAsync(playlist);
        }

        // ---------------- Cover art ----------------

        private async Task LoadCoverAsync(Playlist playlist)
        {
            // Only the first cover item is used. With none, the art is cleared and nothing is
            // loaded.
            var cover = DockPlaylistCover.Stack(playlist.Items, 1);
            if (cover.Count == 0)
            {
                _coverItem = null;
                _cover.Source = null;
                return;
            }
            var item = cover[0];
            // The same item with art already showing needs no reload. This relies on `Open`
            // clearing `_cover.Source` when the playlist changes.
            if (_coverItem == item && _cover.Source != null) return;
            _coverItem = item;
            // Clears the old art first, so a slow or failed load shows an empty card rather than
            // the previous item's picture.
            _cover.Source = null;

            try
            {
                Loop loopToShow = null;
                // Loop and edit items both resolve to a catalog loop and use its hero image. An
                // edit whose loop is gone leaves the art empty.
                if (item.Kind == PlaylistItemRef.KindLoop)
                    loopToShow = LoopCatalog.Shared.LoopById(item.Id);
                else if (item.Kind == PlaylistItemRef.KindEdit)
                {
                    var e = LoopEditLibrary.Shared.ById(item.Id);
                    loopToShow = e != null ? LoopCatalog.Shared.LoopById(e.SourceLoopId) : null;
                }

                if (loopToShow != null)
                {
                    var img = await HeroImageCache.GetAsync(loopToShow.HeroImageUrl, 1760);
                    // The window may have switched playlists or first items during the await; an
                    // image that arrives late for an earlier one is dropped rather than shown.
                    if (img != null && _playlistId == playlist.Id && _coverItem == item)
                        _cover.Source = img;
                }
                else if (item.Kind == PlaylistItemRef.KindUserVideo)
                {
                    var v = UserVideoLibrary.Shared.Videos.FirstOrDefault(x => x.Id == item.Id);
                    if (v != null && v.ThumbnailPath != null && System.IO.File.Exists(v.ThumbnailPath))
                    {
                        var bmp = new System.Windows.Media.Imaging.BitmapImage();
                        bmp.BeginInit();
                        bmp.UriSource = new Uri(v.ThumbnailPath, UriKind.Absolute);
                        // `OnLoad` reads the whole file during `EndInit`, so the thumbnail file is
                        // not kept open. `Freeze` makes the bitmap immutable.
                        bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                        // Decodes at the card's 880 px width instead of the file's full size,
                        // which bounds memory.
                        bmp.DecodePixelWidth = 880;
                        bmp.EndInit();
                        bmp.Freeze();
                        // Unlike the loop branch, this path only checks that the playlist is still
                        // the one shown.
                        if (_playlistId == playlist.Id) _cover.Source = bmp;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure just leaves the cover empty; it never reaches the caller.
                Console.Error.WriteLine("[DockPlaylistWindow] cover failed: " + ex.Message);
            }
        }

        // ---------------- Window chrome ----------------

        private void OnSourceInitialized(object sender, EventArgs e)
        {
            var hwnd = new WindowInteropHelper(this).Handle;
            int ex = GetWindowLong(hwnd, GWL_EXSTYLE);
            // Keeps existing styles. `NOACTIVATE` stops clicks from activating the window, and
            // `TOOLWINDOW` keeps it out of the taskbar and Alt+Tab.
            SetWindowLong(hwnd, GWL_EXSTYLE, ex | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW);
        }

        private void Layout()
        {
            // The window spans a frame derived from the work area and the controls' height. The
            // card and controls are placed inside it at fixed canvas offsets.
            var frame = DockPreviewLayout.HostBounds(SystemParameters.WorkArea, _controls.Height);
            Left = frame.Left; Top = frame.Top; Width = frame.Width; Height = frame.Height;
            // Card + controls share the art's left inset so they read as one column.
            Canvas.SetLeft(_card, 80);
            Canvas.SetTop(_card, 80);
            double controlsTop = 587;
            Canvas.SetLeft(_controls, 80);
            Canvas.SetTop(_controls, controlsTop);
        }

        // ---------------- Actions ----------------

        private Playlist Current() => _playlistId == null ? null : PlaylistLibrary.Shared.ById(_playlistId);

        /// <summary>
        /// Stops the engine first if this playlist is playing, then deletes it. Clearing
        /// `_playlistId` makes every later `Current()` return null.
        /// </summary>
        private void OnDeleteConfirmed()
        {
            var id = _playlistId;
            if (id == null) return;
            if (PlaylistEngine.Shared.ActivePlaylistId == id)
                PlaylistEngine.Shared.Deactivate(true);
            PlaylistLibrary.Shared.Delete(id);
            _playlistId = null;
            Dismiss();
        }

        private void OnEditRequested()
        {
            var playlist = Current();
            if (playlist != null) EditRequestedFor?.Invoke(playlist);
        }

        /// <summary>
        /// `async void`, because it handles a control event. Errors after the guards are caught
        /// below, so none escape to the dispatcher.
        /// </summary>
        private async void OnPlayToggleRequested()
        {
            var playlist = Current();
            if (playlist == null) return;
            // Each press, a stop included, supersedes a play still downloading its clips.
            var request = ++_playRequest;

            // A press on the active playlist always stops it, with no subscription check and no
            // prefetch.
            if (PlaylistEngine.Shared.ActivePlaylistId == playlist.Id)
            {
                PlaylistEngine.Shared.Deactivate(true);
                _controls.SetPlaying(false);
                return;
            }

            // Only starting playback is gated. A blocked press raises `LockedFeatureBlocked` and
            // leaves the engine unchanged.
            if (DockLockedNotice.IsGated(EntitlementManager.Shared.HasActiveSubscription))
            {
                LockedFeatureBlocked?.Invoke(DockLockedEntry.PlaylistCardPlay);
                return;
            }

            try
            {
                await PrefetchAsync(playlist);
                // A later press or a delete made during the downloads wins over this play.
                if (request != _playRequest || PlaylistLibrary.Shared.ById(playlist.Id) == null) return;
                await PlaylistEngine.Shared.ActivateAsync(playlist);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("[DockPlaylistWindow] activate failed: " + ex.Message);
            }
            // Runs after success or failure, so the play button matches what the engine actually
            // did.
            var active = Current();
            if (active != null) _controls.SetPlaying(PlaylistEngine.Shared.ActivePlaylistId == active.Id);
        }

        /// <summary>
        /// Downloads, one at a time, each catalog loop in the playlist that is not yet cached at
        /// display resolution. The controls show the progress.
        /// </summary>
        private async Task PrefetchAsync(Playlist playlist)
        {
            if (_prefetching) return;
            var pending = DockPlaylistPrefetch.Pending(playlist.Items,
                id => LoopCatalog.Shared.LoopById(id) != null,
                id => CacheManager.Shared.IsCachedAtDisplayResolution(id));
            // Nothing pending means nothing is shown and activation proceeds at once.
            if (pending.Count == 0) return;

            _prefetching = true;
            _controls.SetDownloadProgress(0, pending.Count);
            int done = 0;
            foreach (var id in pending)
            {
                var loop = LoopCatalog.Shared.LoopById(id);
                if (loop != null)
                {
                    try
                    {
                        // The variant is chosen for the tallest connected display.
                        string variant = loop.VariantForLargestDisplay(DisplayInfo.MaxPixelHeight());
                        await CacheManager.Shared.DownloadAsync(loop.Id, loop.Name, loop.Version, loop.DownloadSourceUrl, variant);
                    }
                    catch (Exception ex)
                    {
                        // A failed clip is logged and still counted. For example, with 3 pending
                        // and the second failing, progress still goes 0/3, 1/3, 2/3, 3/3.
                        Console.Error.WriteLine("[DockPlaylistWindow] prefetch " + id + " failed: " + ex.Message);
                    }
                }
                done++;
                _controls.SetDownloadProgress(done, pending.Count);
            }
            _prefetching = false;
            // Resets progress to 0 of 0 once the run ends.
            _controls.SetDownloadProgress(0, 0);
        }

        private void OnRemoveRequested(int index)
        {
            var playlist = Current();
            // An index outside the current item list, as can happen if the list changed since the
            // chips were bound, is ignored.
            if (playlist == null || index < 0 || index >= playlist.Items.Count) return;
            playlist.Items.RemoveAt(index);
            // The item list is changed in place and then written back with `Upsert`. The engine's
            // timer is refreshed so an active rotation sees the shorter list.
            PlaylistLibrary.Shared.Upsert(playlist);
            if (PlaylistEngine.Shared.ActivePlaylistId == playlist.Id)
                PlaylistEngine.Shared.RefreshTimer();
        }

        // ---------------- Refresh ----------------

        private void OnLibraryChanged()
        {
            if (!IsVisible) return;
            // `Invoke` runs synchronously on the UI thread. A playlist missing from the library,
            // such as one deleted elsewhere, dismisses the card.
            Dispatcher.Invoke(() =>
            {
                var playlist = Current();
                if (playlist != null) Render(playlist); else Dismiss();
            });
        }

        private void OnEngineChanged()
        {
            if (!IsVisible) return;
            // Only the play state and the rotating chip depend on the engine, so the rest of the
            // card is not re-rendered.
            Dispatcher.Invoke(() =>
            {
                var playlist = Current();
                if (playlist == null) return;
                bool active = PlaylistEngine.Shared.ActivePlaylistId == playlist.Id;
                _controls.SetPlaying(active);
                _controls.SetRotating(active
                    ? DockPlaylistItems.RotatingIndex(playlist.Items, PlaylistEngine.Shared.NowPlaying)
                    : null);
            });
        }

        private void OnBackdropClicked(object sender, System.Windows.Input.MouseButtonEventArgs e) => Dismiss();

        private static T Resource<T>(string key) where T : class => Application.Current?.TryFindResource(key) as T;
        /// <summary>
        /// Unsubscribes from the shared singletons, which would otherwise keep the closed window
        /// reachable and keep calling it.
        /// </summary>
        private void OnClosed(object sender, EventArgs e)
        {
            PlaylistEngine.Shared.Changed -= OnEngineChanged;
            PlaylistLibrary.Shared.Changed -= OnLibraryChanged;
        }
    }

    /// <summary>
    /// Sizes and places a fixed-width popover list above a circular trigger.
    /// </summary>
    public static class DockPopoverLayout
    {
        public const double FrameWidth = 240;
        public const double FrameRadius = 12;
        public const double RowHeight = 34;
        public const double VerticalPadding = 8;
        public const double HorizontalPadding = 6;
        public const double CheckmarkInset = 10;
        public const double LabelInset = 30;
        public const double AnchorGap = 8;

        /// <summary>
        /// For example, 3 rows give 3 * 34 + 2 * 8 = 118.
        /// </summary>
        public static double FrameHeight(int rowCount)
            => rowCount * RowHeight + VerticalPadding * 2;

        /// <summary>The frame's top-left corner, so it sits above its trigger, centred on it,
        /// and stays within the host's width.</summary>
        public static System.Windows.Point Place(
            System.Windows.Point circleCentre, int rowCount, double hostWidth)
        {
            double height = FrameHeight(rowCount);
            // Centre the frame over the circle.
            double left = circleCentre.X - FrameWidth / 2;
            // Clamps the frame inside the host. With a circle at x = 100, left = 100 - 120 = -20,
            // which clamps to 0. If `hostWidth` is below 240, `Min` goes negative and `Max` pins
            // left at 0.
            left = Math.Max(0, Math.Min(left, hostWidth - FrameWidth));
            // Bottom edge sits just above the circle's top edge.
            double top = circleCentre.Y
                - 22
                - AnchorGap
                - height;
            return new System.Windows.Point(left, top);
        }
    }
}
