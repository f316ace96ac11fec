using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using DORDEDOR.Cache;
using DORDEDOR.Engine;
using DORDEDOR.Models;
using DORDEDOR.Services;
using DORDEDOR.Utilities;

namespace DORDEDOR.Views;

/// <summary>
/// The dock: a borderless, transparent, topmost tool window along one screen edge with the
/// wordmark, the plan badge, the shelf label and the tile strip, over a blur band. App keeps one
/// instance; it hides and never closes.
/// </summary>
public sealed class DockWindow : Window
{
    private readonly DockTileStrip _strip = new();
    private readonly DockScrollAffordance _leading = new(DockScrollEnd.Leading);
    private readonly DockScrollAffordance _trailing = new(DockScrollEnd.Trailing);
    // The chevrons sit in plain hosts so that they can be aligned to the strip's ends.
    private readonly Border _leadingHost = new();
    private readonly Border _trailingHost = new();
    private readonly Grid _stripArea = new();
    private readonly DockBlurBand _blur = new();
    private readonly DockBrowseWindow _browse = new();
    private readonly DockPanel _layout = new();
    private readonly StackPanel _chrome = new();
    private readonly StackPanel _brand = new();
    private readonly Border _planBadge;
    private readonly TextBlock _planLabel;
    private readonly DockTrackedText _shelfLabel;
    private readonly Border _filter;
    private readonly DockTrackedText _filterLabel;
    private DockEdge _edge;
    private DockShelfSelection _selection = DockShelfSelection.Default;
    private string _query = string.Empty;
    private IReadOnlySet<PlaylistItemRef>? _picked;
    private IReadOnlyList<DockTileItem> _items = Array.Empty<DockTileItem>();

    /// <summary>A catalog loop's tile was clicked.</summary>
    public event Action<Loop>? LoopPicked;
    /// <summary>An import's tile was clicked.</summary>
    public event Action<UserVideo>? ImportPicked;
    /// <summary>An edit's tile was clicked by a user with access.</summary>
    public event Action<LoopEdit>? EditPicked;
    /// <summary>A playlist's tile was clicked.</summary>
    public event Action<Playlist>? PlaylistPicked;
    /// <summary>The new-playlist tile was clicked by a user with access.</summary>
    public event Action? NewPlaylistRequested;
    /// <summary>In pick mode, a loop, import or edit tile was clicked.</summary>
    public event Action<PlaylistItemRef>? TilePicked;
    /// <summary>A gated user clicked a tile that needs a subscription.</summary>
    public event Action<DockLockedEntry>? LockedFeatureBlocked;
    /// <summary>The plan badge asks for the paywall, with the analytics source.</summary>
    public event Action<string>? UpgradeRequested;
    /// <summary>The browse sheet's settings link was clicked.</summary>
    public event Action? SettingsRequested;

    public DockWindow()
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        // WPF parks a window kept off the taskbar under a hidden owner, which also keeps it out of
        // the task switcher.
        ShowInTaskbar = false;
        ResizeMode = ResizeMode.NoResize;
        Topmost = true;
        WindowStartupLocation = WindowStartupLocation.Manual;
        Title = "DORDEDOR";

        var text = Resource("BvcTextBrush", Color.FromArgb(0xEB, 0xFF, 0xFF, 0xFF));
        var muted = Resource("BvcMutedBrush", Color.FromArgb(0xA3, 0xFF, 0xFF, 0xFF));
        _brand.Children.Add(new DockTrackedText
        {
            Text = "DORDEDOR", FontFamily = DockFonts.UiSemiBold, FontSize = 15, Tracking = 4, Foreground = text,
        });
        _planLabel = new TextBlock { FontFamily = DockFonts.Ui, FontSize = 10, FontWeight = FontWeights.Bold, Foreground = Brushes.White };
        _planBadge = new Border
        {
            CornerRadius = new CornerRadius(4), Padding = new Thickness(8, 3, 8, 3),
            HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center, Child = _planLabel,
        };
        _planBadge.MouseLeftButtonUp += (_, e) =>
        {
            e.Handled = true;
            if (DockPlanBadge.OpensPaywall(DockPlanBadge.Current())) UpgradeRequested?.Invoke(AnalyticsService.DockPlanBadgeSource);
        };
        _brand.Children.Add(_planBadge);
        _shelfLabel = new DockTrackedText { FontFamily = DockFonts.Ui, FontSize = 13, Tracking = 2, Foreground = muted };
        var shelf = OpensBrowse(new Border { Background = Brushes.Transparent, Child = _shelfLabel });
        _filterLabel = new DockTrackedText
        {
            FontFamily = DockFonts.UiSemiBold, Tracking = DockBrowseButtonLayout.LabelTracking, Foreground = text,
            HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, DockBrowseButtonLayout.EyebrowGap, 0, 0),
        };
        var eyebrow = new DockTrackedText
        {
            Text = DockBrowseButtonLayout.EyebrowText, FontFamily = DockFonts.UiSemiBold, FontSize = DockBrowseButtonLayout.EyebrowFontSize,
            Tracking = DockBrowseButtonLayout.EyebrowTracking, Foreground = muted, HorizontalAlignment = HorizontalAlignment.Center,
        };
        _filter = OpensBrowse(new Border
        {
            Width = DockBrowseButtonLayout.Width, Height = DockBrowseButtonLayout.Height, ClipToBounds = true,
            CornerRadius = new CornerRadius(DockBrowseButtonLayout.CornerRadius),
            Background = Resource("BvcBgPanelBrush", Color.FromArgb(0xBD, 0x0A, 0x0F, 0x14)),
            BorderThickness = new Thickness(1), BorderBrush = Resource("BvcLineBrush", Color.FromArgb(0x1A, 0xFF, 0xFF, 0xFF)),
            Child = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Children = { eyebrow, _filterLabel } },
        });
        _chrome.Children.Add(_brand);
        _chrome.Children.Add(shelf);
        _chrome.Children.Add(_filter);

        _leadingHost.Child = _leading;
        _trailingHost.Child = _trailing;
        _stripArea.Children.Add(_strip);
        _stripArea.Children.Add(_leadingHost);
        _stripArea.Children.Add(_trailingHost);
        _layout.Children.Add(_chrome);
        _layout.Children.Add(_stripArea);
        Content = _layout;

        _strip.TileActivated += OnTileActivated;
        _browse.ShelfPicked += selection => { _selection = selection; Resolve(keepOffset: false); };
        _browse.QueryChanged += query => { _query = query; Resolve(keepOffset: false); };
        _browse.SettingsRequested += () => SettingsRequested?.Invoke();

        // The libraries, the entitlement and the engine raise these on background threads too.
        LoopCatalog.Shared.Changed += () => Dispatcher.InvokeAsync(Refresh);
        LoopEditLibrary.Shared.Changed += () => Dispatcher.InvokeAsync(Refresh);
        UserVideoLibrary.Shared.Changed += () => Dispatcher.InvokeAsync(Refresh);
        PlaylistLibrary.Shared.Changed += () => Dispatcher.InvokeAsync(Refresh);
        CacheManager.Shared.DownloadCompleted += _ => Dispatcher.InvokeAsync(Refresh);
        CacheManager.Shared.Changed += () => Dispatcher.InvokeAsync(Refresh);
        EntitlementManager.Shared.StateChanged += () => Dispatcher.InvokeAsync(Refresh);
        DockFavorites.Changed += () => Dispatcher.InvokeAsync(Refresh);
        App.Engine.PlaybackStateChanged += () => Dispatcher.InvokeAsync(FinishSet);

        Activated += (_, _) => _blur.ShowBeneath(new WindowInteropHelper(this).Handle);
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible) return;
            _blur.Hide();
            _browse.Dismiss();
        };

        ApplyPlacement(DockPlacement.LoadEdge());
        Refresh();
    }

    /// <summary>Shows a hidden dock, hides the frontmost one and raises a covered one.</summary>
    public void ToggleVisibility()
    {
        switch (DockWindowOrder.ActionFor(this))
        {
            case DockToggleAction.Show:
                Show();
                Activate();
                break;
            case DockToggleAction.Hide:
                Hide();
                break;
            case DockToggleAction.Raise:
                Activate();
                break;
        }
    }

    /// <summary>Moves the dock, its strip, its chrome and its blur band to the edge.</summary>
    public void ApplyPlacement(DockEdge edge)
    {
        _edge = edge;
        var workArea = SystemParameters.WorkArea;
        var bounds = DockPlacement.ComputeWindowBounds(edge, workArea);
        Left = bounds.Left;
        Top = bounds.Top;
        Width = bounds.Width;
        Height = bounds.Height;
        _layout.Margin = DockPlacement.ContentInset(edge, workArea);
        _strip.Edge = edge;
        var vertical = DockPlacement.IsVertical(edge);
        _leading.Attach(_strip, edge, DockStripLayout.ColumnExtent(vertical));
        _trailing.Attach(_strip, edge, DockStripLayout.ColumnExtent(vertical));
        ArrangeChrome(vertical);
        _blur.Apply(edge, DockBlurBand.LayerExtents[0]);
    }

    /// <summary>Resolves the shown shelf again, keeping the scroll position.</summary>
    public void Refresh() => Resolve(keepOffset: true);

    /// <summary>Updates the live dots after a card set or removed a wallpaper.</summary>
    public void FinishSet() => ApplyBadges();

    /// <summary>Pick mode: pickable tiles show whether they are in <paramref name="picked"/>; null ends it.</summary>
    public void SetPickMode(IReadOnlySet<PlaylistItemRef>? picked)
    {
        _picked = picked;
        ApplyBadges();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // App holds this one instance for the whole run; a close from the keyboard only hides it.
        e.Cancel = true;
        Hide();
    }

    private void ArrangeChrome(bool vertical)
    {
        // Over a column the chrome sits above the strip with the badge beside the wordmark; beside
        // a row it is a narrow block with the badge on its own row.
        var horizontal = DockChromeLayout.ArrangementFor(_edge) == DockChromeArrangement.Horizontal;
        var across = DockChromeLayout.RightAlignChrome(_edge) ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        var along = DockChromeLayout.BottomAlignsBlock(_edge) ? VerticalAlignment.Bottom : VerticalAlignment.Top;
        DockPanel.SetDock(_chrome, horizontal ? Dock.Left : Dock.Top);
        _chrome.Width = DockChromeLayout.BlockWidthFor(_edge);
        _chrome.HorizontalAlignment = across;
        _chrome.VerticalAlignment = along;
        _chrome.Margin = horizontal
            ? new Thickness(0, 0, DockChromeLayout.ControlsToStripGap, 0)
            : new Thickness(0, 0, 0, DockChromeLayout.ControlsToStripGap);
        foreach (FrameworkElement child in _chrome.Children)
        {
            child.HorizontalAlignment = across;
            if (child != _brand) child.Margin = new Thickness(0, DockChromeLayout.WordmarkToControlsGap, 0, 0);
        }
        _brand.Orientation = horizontal ? Orientation.Vertical : Orientation.Horizontal;
        _planBadge.Margin = horizontal
            ? new Thickness(0, DockChromeLayout.PlanBadgeRowGap, 0, 0)
            : new Thickness(DockChromeLayout.PlanBadgeGap, 0, 0, 0);
        _stripArea.Height = horizontal ? DockChromeLayout.HorizontalStripHeight() : double.NaN;
        // A column's strip takes the height left under the chrome: the strip, a Canvas, measures as 0×0.
        _stripArea.VerticalAlignment = horizontal ? along : VerticalAlignment.Stretch;
        // The chevrons mark the strip's two ends, on the tiles' side of the column.
        _leadingHost.HorizontalAlignment = vertical ? across : HorizontalAlignment.Left;
        _leadingHost.VerticalAlignment = VerticalAlignment.Top;
        _trailingHost.HorizontalAlignment = vertical ? across : HorizontalAlignment.Right;
        _trailingHost.VerticalAlignment = vertical ? VerticalAlignment.Bottom : VerticalAlignment.Top;
    }

    private void Resolve(bool keepOffset)
    {
        var gated = DockLockedNotice.IsGated(EntitlementManager.Shared.HasActiveSubscription);
        var sources = new DockShelfSources
        {
            Loops = LoopCatalog.Shared.Loops,
            FavoriteIds = DockFavorites.Load(),
            IsCached = CacheManager.Shared.IsCached,
            IsUnlocked = EntitlementManager.Shared.IsUnlocked,
            Imports = UserVideoLibrary.Shared.Videos,
            Edits = LoopEditLibrary.Shared.Edits,
            Playlists = PlaylistLibrary.Shared.Playlists,
            HasFullAccess = EntitlementManager.Shared.HasFullAccess,
        };
        var shelf = DockShelfResolver.Resolve(_selection, sources, _query);
        var searching = !string.IsNullOrWhiteSpace(_query);
        var landing = _selection.Id == DockShelfId.All && !searching;

        // Head tiles: "+" new playlist and the playlists landing on ALL, "+" before the playlists,
        // and the import tile before the imports.
        var items = new List<DockTileItem>();
        if (landing || _selection.Id == DockShelfId.Playlists)
            items.Add(new DockTileItem { Kind = DockTileKind.NewPlaylist, Title = "New playlist", IsHeadTile = true, Locked = gated });
        if (landing)
            items.Add(CoverTile(DockTileKind.Playlists, "Playlists", null, DockPlaylistCover.HeadTileStack(sources.Playlists, DockPlaylistCover.StackDepth), sources));
        if (_selection.Id == DockShelfId.Imports)
            items.Add(new DockTileItem { Kind = DockTileKind.AddImport, Title = "Import a video", HeadLabel = "Import", IsHeadTile = true });
        items.AddRange(shelf.Pinned.Concat(shelf.Loops).Select(loop => LoopTile(loop, sources)));
        items.AddRange(shelf.Imports.Select(ImportTile));
        items.AddRange(shelf.Edits.Select(edit => EditTile(edit, sources, gated)));
        items.AddRange(shelf.Playlists.Select(playlist => CoverTile(DockTileKind.Playlist, playlist.Name, playlist,
            DockPlaylistCover.Stack(playlist.Items, DockPlaylistCover.StackDepth), sources)));
        if (shelf.Count + shelf.Pinned.Count == 0)
        {
            var note = searching ? $"Nothing matches \u201C{_query.Trim()}\u201D."
                : _selection.Id == DockShelfId.Imports ? UserVideoLibrary.SupportedFormatsCopy
                : "Nothing here yet.";
            items.Add(new DockTileItem { Kind = DockTileKind.EmptyNote, Title = note });
        }

        _items = items;
        ApplyBadges();
        if (!keepOffset) _strip.SelectedIndex = null;
        _strip.SetItems(items, keepOffset);
        _shelfLabel.Text = _selection.Label;
        ShowFilter(searching);
        ShowPlanBadge();
    }

    private static DockTileItem LoopTile(Loop loop, DockShelfSources sources) => new()
    {
        Kind = DockTileKind.Loop, Payload = loop, Title = loop.Name, ThumbnailUrl = loop.ThumbnailUrl,
        Locked = !sources.IsUnlocked(loop), ShowFreeBadge = loop.Free && !sources.HasFullAccess,
    };

    private static DockTileItem ImportTile(UserVideo video) => new()
    {
        Kind = DockTileKind.Import, Payload = video, Title = video.FileName, ThumbnailPath = video.ThumbnailPath, IsUpload = true,
    };

    // An edit shows its own still once rendered, else its source loop's thumbnail.
    private static DockTileItem EditTile(LoopEdit edit, DockShelfSources sources, bool locked) => new()
    {
        Kind = DockTileKind.Edit, Payload = edit, Title = edit.Name, Locked = locked,
        ThumbnailPath = EditStillCache.PathFor(edit.Id),
        ThumbnailUrl = sources.Loops.FirstOrDefault(loop => loop.Id == edit.SourceLoopId)?.ThumbnailUrl,
    };

    /// <summary>A playlist tile, or the playlists landing: the first item's art over a stack of covers.</summary>
    private static DockTileItem CoverTile(DockTileKind kind, string title, Playlist? playlist,
        IReadOnlyList<PlaylistItemRef> stack, DockShelfSources sources)
    {
        var first = stack.FirstOrDefault();
        var cover = first?.Kind switch
        {
            PlaylistItemRef.KindLoop => sources.Loops.Where(loop => loop.Id == first.Id).Select(loop => LoopTile(loop, sources)).FirstOrDefault(),
            PlaylistItemRef.KindUserVideo => sources.Imports.Where(video => video.Id == first.Id).Select(ImportTile).FirstOrDefault(),
            PlaylistItemRef.KindEdit => sources.Edits.Where(edit => edit.Id == first.Id).Select(edit => EditTile(edit, sources, false)).FirstOrDefault(),
            _ => null,
        };
        return new DockTileItem
        {
            Kind = kind, Payload = playlist, Title = title, IsHeadTile = kind == DockTileKind.Playlists,
            StackDepth = stack.Count, ThumbnailUrl = cover?.ThumbnailUrl, ThumbnailPath = cover?.ThumbnailPath,
        };
    }

    private static PlaylistItemRef? RefFor(DockTileItem item) => item.Payload switch
    {
        Loop loop => new PlaylistItemRef(PlaylistItemRef.KindLoop, loop.Id),
        UserVideo video => new PlaylistItemRef(PlaylistItemRef.KindUserVideo, video.Id),
        LoopEdit edit => new PlaylistItemRef(PlaylistItemRef.KindEdit, edit.Id),
        _ => null,
    };

    /// <summary>Sets the live dots and pick badges on the current tiles and repaints them.</summary>
    private void ApplyBadges()
    {
        var playing = DisplayInfo.Enumerate()
            .Select(display => (Id: App.Engine.GetLoopIdForDisplay(display.DeviceId), Path: App.Engine.GetFilePathForDisplay(display.DeviceId)))
            .ToList();
        foreach (var item in _items)
        {
            item.LiveOnDisplay = item.Payload switch
            {
                Loop loop => playing.Any(shown => shown.Id == loop.Id),
                LoopEdit edit => playing.Any(shown => shown.Id == LoopEditLibrary.EngineIdFor(edit.Id)),
                UserVideo video => playing.Any(shown => string.Equals(shown.Path, video.FilePath, StringComparison.OrdinalIgnoreCase)),
                _ => false,
            };
            item.Pick = _picked is null || RefFor(item) is not { } pickable ? DockTilePick.Unpicked
                : _picked.Contains(pickable) ? DockTilePick.Picked : DockTilePick.Pickable;
        }
        _strip.RefreshBadges();
    }

    private void OnTileActivated(DockTileItem item)
    {
        if (_picked is not null)
        {
            // In pick mode a tile feeds the playlist builder instead of opening its card.
            if (RefFor(item) is { } picked) TilePicked?.Invoke(picked);
            return;
        }
        if (item.Locked && item.Kind is DockTileKind.Edit or DockTileKind.NewPlaylist)
        {
            LockedFeatureBlocked?.Invoke(item.Kind == DockTileKind.Edit ? DockLockedEntry.AdjustedShelfTile : DockLockedEntry.NewPlaylistTile);
            return;
        }
        switch (item.Payload)
        {
            case Loop loop: LoopPicked?.Invoke(loop); return;
            case UserVideo video: ImportPicked?.Invoke(video); return;
            case LoopEdit edit: EditPicked?.Invoke(edit); return;
            case Playlist playlist: PlaylistPicked?.Invoke(playlist); return;
        }
        if (item.Kind == DockTileKind.NewPlaylist) NewPlaylistRequested?.Invoke();
        else if (item.Kind == DockTileKind.AddImport) ImportVideo();
        else if (item.Kind == DockTileKind.Playlists)
        {
            _selection = new DockShelfSelection(DockShelfId.Playlists);
            Resolve(keepOffset: false);
        }
    }

    private void ImportVideo()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "Videos (*.mp4;*.mov;*.m4v)|*.mp4;*.mov;*.m4v" };
        if (dialog.ShowDialog(this) != true) return;
        // The library rescans and raises Changed on success, which refreshes the shelf.
        if (UserVideoLibrary.Shared.ImportVideo(dialog.FileName, out var error) is null)
            NoticeDialog.Show("Couldn't import this video", error ?? string.Empty);
    }

    private void OpenBrowse() => _browse.Open(_selection, DockContextMenuModel.CollectionRows(LoopCatalog.Shared.Loops));

    private void ShowFilter(bool searching)
    {
        _filter.Visibility = searching ? Visibility.Visible : Visibility.Collapsed;
        _filterLabel.Text = _query.Trim().ToUpperInvariant();
        // The label steps down from the largest size until it fits the tile, or reaches the smallest.
        for (var size = DockBrowseButtonLayout.MaxLabelFontSize; ; size -= DockBrowseButtonLayout.LabelFontStep)
        {
            _filterLabel.FontSize = size;
            _filterLabel.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            if (size <= DockBrowseButtonLayout.MinLabelFontSize || _filterLabel.DesiredSize.Width <= DockBrowseButtonLayout.LabelWidth) break;
        }
    }

    private void ShowPlanBadge()
    {
        var badge = DockPlanBadge.Current();
        _planLabel.Text = DockPlanBadge.Label(badge) ?? string.Empty;
        _planBadge.Visibility = _planLabel.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        _planBadge.Background = Resource(DockPlanBadge.BrushKey(badge) ?? "BvcSkyBrush", Color.FromRgb(0x0E, 0xA5, 0xE9));
        _planBadge.Cursor = DockPlanBadge.OpensPaywall(badge) ? System.Windows.Input.Cursors.Hand : null;
    }

    private T OpensBrowse<T>(T element) where T : FrameworkElement
    {
        element.Cursor = System.Windows.Input.Cursors.Hand;
        element.MouseLeftButtonUp += (_, e) =>
        {
            e.Handled = true;
            OpenBrowse();
        };
        return element;
    }

    private Brush Resource(string key, Color fallback) => SafeResource.Find<Brush>(this, key) ?? new SolidColorBrush(fallback);
}
