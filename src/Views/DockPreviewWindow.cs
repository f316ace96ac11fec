using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using DORDEDOR.Engine;
using DORDEDOR.Models;
using DORDEDOR.Services;

namespace DORDEDOR.Views;

public sealed class DockPreviewWindow : Window {
  public event Action<string, Loop>? UnlockRequested;
  public event Action<DockLockedEntry>? LockedFeatureBlocked;
  public event Action<LoopEdit>? EditSaved;
  public event Action<LoopEdit>? EditRenderFailed;
  public event Action<Loop>? PlaylistBuilderRequested;
  public event Action? SetFinished;

  const int GWL_EXSTYLE = -20, WS_EX_NOACTIVATE = 0x08000000;
  const int WS_EX_TOOLWINDOW = 0x00000080;
  const double StatusStripGap = 8;

  readonly Canvas _canvas = new();
  readonly DockPreviewCard _card = new();
  readonly DockPreviewActionRow _row = new();
  readonly DockDisplaysPopover _displays = new();
  readonly DockPlaylistPopover _playlists = new();
  readonly DockAdjustControls _adjust = new();
  readonly DockAdjustFrame _adjustFrame;
  readonly DockSwatchGrading _swatches;
  readonly DispatcherTimer _gradeDebounce;
  readonly DockSetEnding _ending = new();
  readonly ProgressBar _progress;
  readonly TextBlock _error;
  Loop? _loop;
  DockAdjustModel? _adjustModel;
  CancellationTokenSource? _purchasePoll;
  bool _applyInFlight;
  bool _acceptsKeyboard;

  const string ApplyBusyMessage = "Still setting the last wallpaper. One moment.";

  // The loop whose apply is mid-flight, with the fraction it last reported:
  // re-rendering the row while the apply runs keeps the progress label.
  string? _applyingLoopId;
  double? _applyingFraction;

  [System.Runtime.InteropServices.DllImport("user32.dll")]
  static extern int GetWindowLong(nint hWnd, int nIndex);
  [System.Runtime.InteropServices.DllImport("user32.dll")]
  static extern int SetWindowLong(nint hWnd, int nIndex, int dwNewLong);

  public DockPreviewWindow() {
    Title = "DORDEDOR Preview";
    WindowStyle = WindowStyle.None;
    AllowsTransparency = true;
    Background = Brushes.Transparent;
    ShowActivated = false;
    ShowInTaskbar = false;
    ResizeMode = ResizeMode.NoResize;
    Topmost = true;
    WindowStartupLocation = WindowStartupLocation.Manual;
    SourceInitialized += OnSourceInitialized;

    // Both status strips are centred under the card (left 80, width 880 -> centre 520).
    _progress = new ProgressBar {
      Height = 3, Width = 220, Minimum = 0, Maximum = 100, Visibility = Visibility.Collapsed,
      Foreground = Resource<Brush>("BvcSkyBrush") ?? Brushes.DeepSkyBlue,
      Background = Resource<Brush>("BvcBgPanelBrush") ?? Brushes.Transparent,
      BorderThickness = new Thickness(0),
    };
    _error = new TextBlock {
      FontFamily = DockFonts.Body, FontSize = 11, TextWrapping = TextWrapping.Wrap,
      TextAlignment = TextAlignment.Center, Width = 880, Visibility = Visibility.Collapsed,
      Foreground = Resource<Brush>("BvcPinkBrush") ?? Brushes.DeepPink,
    };

    _adjustFrame = new DockAdjustFrame(this);
    _swatches = new DockSwatchGrading(_adjust.Strip);
    _gradeDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
    _gradeDebounce.Tick += OnGradeDebounce;
    _adjust.Visibility = Visibility.Collapsed;
    _canvas.Children.Add(_card);
    _canvas.Children.Add(_row);
    _canvas.Children.Add(_adjust);
    _canvas.Children.Add(_progress);
    _canvas.Children.Add(_error);
    _canvas.Children.Add(_displays);
    _canvas.Children.Add(_playlists);
    Panel.SetZIndex(_displays, 50);
    Panel.SetZIndex(_playlists, 50);

    var root = new Grid { Background = Brushes.Transparent };
    root.Children.Add(_canvas);
    root.MouseLeftButtonUp += OnBackdropClicked;
    Content = root;

    _card.CloseRequested += Dismiss;
    _row.CirclePicked += OnCirclePicked;
    _row.PrimaryPicked += OnPrimaryPicked;
    _row.BuyPicked += OnBuyPicked;
    _displays.DisplayToggled += OnDisplayToggled;
    _displays.FreezeToggled += OnFreezeToggled;
    _playlists.PlaylistToggled += OnPlaylistToggled;
    _playlists.NewPlaylistRequested += OnNewPlaylistRequested;
    _adjust.GradeChanged += OnGradeChanged;
    _adjust.StrengthChanged += OnStrengthChanged;
    _adjust.LayoutChanged += OnAdjustLayoutChanged;
    _adjust.CancelRequested += () => ExitAdjust();
    _adjust.SaveRequested += OnAdjustSaveRequested;
    _adjustFrame.CloseRequested += () => ExitAdjust();
    PreviewKeyDown += OnPreviewKeyDown;

    App.Engine.PlaybackStateChanged += OnEngineChanged;
    App.Engine.FreezeStateChanged += OnEngineChanged;
    EntitlementManager.Shared.StateChanged += OnEngineChanged;
    Closed += OnClosed;
  }

  public void OpenAndSet(Loop loop) {
    Open(loop);
    // If the loop is already on every display it is left alone, because the primary action would
    // otherwise remove it everywhere.
    if (!IsOnEveryDisplay(loop)) OnPrimaryPicked();
  }

  private static bool IsOnEveryDisplay(Loop loop) {
    var displays = DisplayInfo.Enumerate();
    // With no displays enumerated this returns false, even though All() over an empty set would be
    // true. The primary action then sets rather than removes.
    return displays.Count > 0 && displays.All(d =>
      string.Equals(App.Engine.GetLoopIdForDisplay(d.DeviceId), loop.Id, StringComparison.Ordinal));
  }

  public void Open(Loop loop) {
    // The adjust session is closed without rebinding the preview, because Bind below rebinds it
    // for the new loop.
    ExitAdjust(restorePreview: false);
    _ending.Cancel();
    _loop = loop;
    _displays.Close();
    _playlists.Close();
    // Status from the previous loop would otherwise linger under the new card.
    ClearStatus();
    _card.Bind(loop, OnDesktopLabel(loop), ShowFreeBadge(loop));
    RenderRow();
    Layout();
    if (!IsVisible) Show();
  }

  public void Dismiss() {
    ExitAdjust(restorePreview: false);
    _ending.Cancel();
    _card.StopPreview();
    _displays.Close();
    _playlists.Close();
    // The purchase poll is cancelled but kept. OnBuyPicked and OnClosed dispose it.
    _purchasePoll?.Cancel();
    Hide();
  }

  void OnSourceInitialized(object? sender, EventArgs e) {
    var handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
    int ex = GetWindowLong(handle, GWL_EXSTYLE);
    // NOACTIVATE keeps clicks on the panel from taking focus away from the foreground app.
    // TOOLWINDOW keeps the window out of the task switcher. The existing extended style bits are
    // preserved by OR-ing them in.
    SetWindowLong(handle, GWL_EXSTYLE, ex | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW);
  }

  void Layout() {
    var bounds = DockPreviewLayout.HostBounds(SystemParameters.WorkArea, ControlAreaHeight);
    // The window is resized to the host bounds, which grow with ControlAreaHeight. For that reason
    // Layout is re-run whenever the adjust height changes.
    Left = bounds.Left; Top = bounds.Top; Width = bounds.Width; Height = bounds.Height;

    Canvas.SetLeft(_card, 80); Canvas.SetTop(_card, 80);

    const double rowTop = 80 + DockPreviewLayout.CardHeight + 12;   // 587
    // The row is re-centred on each render, because its width depends on which actions the plan
    // shows.
    Canvas.SetLeft(_row, 80 + DockPreviewLayout.ActionRowLeft(_row.RowWidth));
    Canvas.SetTop(_row, rowTop);

    Canvas.SetLeft(_adjust, 80);
    Canvas.SetTop(_adjust, rowTop);                                 // same y: row and set panel swap in place

    // The strip sits below whichever control area is current. That is 44 for the plain row and
    // taller in adjust, so the strip moves when the mode changes.
    double stripTop = rowTop + ControlAreaHeight + StatusStripGap;  // always room for the render strip
    // 410 + 220 / 2 = 520, the card's centre.
    Canvas.SetLeft(_progress, 410);
    Canvas.SetTop(_progress, stripTop);
    Canvas.SetLeft(_error, 80);
    Canvas.SetTop(_error, stripTop + 6);
  }

  void RenderRow() {
    var loop = _loop;
    // While the set transition plays, the row is not re-rendered, so engine events fired by the
    // apply itself cannot reset the capsule being animated.
    if (loop == null || _ending.Active) return;  // don't clobber the transition while it plays
    var displays = DisplayInfo.Enumerate();
    bool onEveryDisplay = IsOnEveryDisplay(loop);
    var plan = DockPreviewActions.Plan(new DockPreviewActionInputs {
      Unlocked = EntitlementManager.Shared.IsUnlocked(loop),
      HasSubscription = EntitlementManager.Shared.HasActiveSubscription,
      DisplayCount = displays.Count,
      OnEveryDisplay = onEveryDisplay,
      Purchasable = loop.StripePriceId != null,
      BuyPriceLabel = null,
    });
    _row.Render(plan, isFavourite: DockFavorites.Load().Contains(loop.Id), adjustOpen: false);
    // The row is re-rendered from engine events, sometimes mid-apply --
    // restore the progress label each time so it isn't blanked.
    if (string.Equals(_applyingLoopId, loop.Id, StringComparison.Ordinal))
      _row.SetPrimaryLabel(DockApplyProgress.Label(_applyingFraction));
    _card.UpdateBadge(OnDesktopLabel(loop), ShowFreeBadge(loop));
    Canvas.SetLeft(_row, 80 + DockPreviewLayout.ActionRowLeft(_row.RowWidth));
  }

  static string? OnDesktopLabel(Loop loop) =>
    DockPreviewText.OnDesktop(DockWallpaperApply.DisplaysShowing(loop.Id));

  static bool ShowFreeBadge(Loop loop) =>
    loop.Free && !EntitlementManager.Shared.HasActiveSubscription;

  void OnEngineChanged() {
    // Engine and entitlement events may be raised off the UI thread. Invoke marshals them onto the
    // Dispatcher before any element is touched.
    Dispatcher.Invoke(() => {
      if (!IsVisible) return;
      RenderRow();
      // An open displays popover is rebuilt so per-display rows follow the engine change.
      if (_displays.IsOpen) OpenDisplaysPopover();
    });
  }

  void OnCirclePicked(DockPreviewCircle circle) {
    if (_loop is not { } loop) return;
    switch (circle) {
      case DockPreviewCircle.Adjust:
        // A locked loop is reported without opening the adjust panel.
        if (RequiresSubscription(DockLockedEntry.PreviewAdjustCircle)) {
          AnalyticsService.AdjustLoopLockedTapped(loop.Id);
          return;
        }
        EnterAdjust(loop);
        break;
      case DockPreviewCircle.Favourite:
        DockFavorites.ToggleAndSave(loop.Id);
        RenderRow();
        break;
      case DockPreviewCircle.Playlist:
        if (RequiresSubscription(DockLockedEntry.PreviewPlaylistChip)) return;
        OpenPlaylistPopover();
        break;
      case DockPreviewCircle.Displays:
        OpenDisplaysPopover();
        break;
    }
  }

  bool RequiresSubscription(DockLockedEntry entry) {
    if (!DockLockedNotice.IsGated(EntitlementManager.Shared.HasActiveSubscription)) return false;
    LockedFeatureBlocked?.Invoke(entry);
    return true;
  }

  void OnPrimaryPicked() {
    // Primary clicks are ignored during the set transition. During an apply they report busy
    // instead of toggling.
    if (_loop is not { } loop || _ending.Active) return;
    if (_applyInFlight) { ShowError(ApplyBusyMessage); return; }
    if (!EntitlementManager.Shared.IsUnlocked(loop)) {
      AnalyticsService.LockedLoopTapped(loop.Id);
      UnlockRequested?.Invoke("dock_preview_unlock", loop);
      return;
    }
    if (IsOnEveryDisplay(loop)) {
      // When the loop is already everywhere, the primary action removes it from all displays and
      // plays no ending.
      DockWallpaperApply.RemoveFromAll();
      RenderRow();
      return;
    }
    _ = ApplyAsync(loop, handler => DockWallpaperApply.SetOnAllAsync(loop, handler));
  }

  void OnBuyPicked() {
    if (_loop is not { } loop) return;
    ClearStatus();
    // A second Buy cancels the earlier poll: only the latest one is live.
    _purchasePoll?.Cancel();
    _purchasePoll?.Dispose();
    _purchasePoll = new CancellationTokenSource();
    _ = BuyAsync(loop, _purchasePoll.Token);
  }

  async Task BuyAsync(Loop loop, CancellationToken token) {
    var result = await DockWallpaperApply.BuyAsync(loop, token);
    // The loop is compared by id. If another loop was opened during checkout, this result is
    // dropped.
    if (!IsShowing(loop)) return;  // card closed mid-checkout -- no re-render, no stale error
    if (!result.Succeeded && result.Error is { } error) { ShowError(error); return; }
    RenderRow();
  }

  // The shared apply pipeline: one apply at a time, guarded by a local busy
  // flag, with the primary island showing the apply's progress.
  async Task ApplyAsync(Loop loop, Func<DockWallpaperApply.ProgressHandler, Task<DockApplyResult>> apply) {
    // The busy flag is set before the first await, so a second click arriving during the apply
    // sees it and shows the busy message instead of starting a parallel apply.
    _applyInFlight = true;
    _applyingLoopId = loop.Id;
    _applyingFraction = null;
    ClearStatus();
    RenderRow();  // puts the progress label on the primary island
    bool succeeded = false;
    try {
      // The handler may run off the UI thread; hop to the Dispatcher before
      // touching the primary island's label or the progress strip.
      var result = await apply(fraction => Dispatcher.Invoke(() => {
        _applyingFraction = fraction;
        if (!IsShowing(loop)) return;
        _progress.Visibility = Visibility.Visible;
        _progress.Value = fraction * 100.0;
        _row.SetPrimaryLabel(DockApplyProgress.Label(fraction));
      }));
      // Returning inside try still runs finally, which clears the busy flag without touching the
      // other loop's UI.
      if (!IsShowing(loop)) return;  // card closed mid-apply -- leave the engine's own state, no stale UI
      succeeded = result.Succeeded;
      if (!result.Succeeded && result.Error is { } error) ShowError(error);
    } finally {
      // `finally`, so a cancellation or exception can't leave the busy flag set.
      _applyInFlight = false;
      _applyingLoopId = null;
      // The status strip and row are reset only if this loop is still the one on screen.
      if (IsShowing(loop)) {
        _progress.Visibility = Visibility.Collapsed;
        RenderRow();
        // The ending plays only when the set succeeded, the window is still visible and adjust
        // mode is not active. A failed, cancelled or hidden apply leaves the row in place.
        if (succeeded && IsVisible && _adjustModel == null) PlayEnding();
      }
    }
  }

  // The set transition: row fades, card expands and dissolves. It shows once
  // the set actually landed, and never over the adjust panel.
  void PlayEnding() {
    _displays.Close();
    _playlists.Close();
    // Without a primary capsule to animate from, there is no ending, and the window stays open.
    if (_row.PrimaryCapsuleForEnding() is not { } capsule) return;
    _ending.Play(capsule, () => {
      // Dismiss runs before SetFinished, so listeners see the window already hidden.
      Dismiss();
      SetFinished?.Invoke();
    });
  }

  bool IsShowing(Loop loop) => _loop is { } current && string.Equals(current.Id, loop.Id, StringComparison.Ordinal);

  // Host height follows the mode though the card stays put: adjust carries
  // a second (wider) control row.
  double ControlAreaHeight =>
    _adjustModel is { } m ? DockAdjustLayout.ControlAreaHeight(m.Phase, m.ExpandedChip != DockAdjustChip.None) : 44;

  /// <summary>
  /// Screen-space bounds of the card, which sits at a fixed 80,80 offset inside the window. The
  /// adjust frame window is placed over it.
  /// </summary>
  System.Windows.Rect CardBounds() =>
    new(Left + 80, Top + 80, 880, DockPreviewLayout.CardHeight);

  // ---- Adjust mode -------------------------------------------------------

  void EnterAdjust(Loop loop) {
    if (_adjustModel != null) return;
    ClearStatus();
    _adjustModel = new DockAdjustModel(loop.Name, ThirtyFpsLoops.Contains(loop.Id));
    _adjust.Begin(_adjustModel);
    // The card's own preview is stopped so two previews of the loop do not play at once.
    _card.StopPreview();        // the frame window carries the graded preview
    _row.Visibility = Visibility.Collapsed;
    _adjust.Visibility = Visibility.Visible;
    Layout();
    _adjustFrame.Open(loop, CardBounds());
    _swatches.LoadAsync(loop, _adjustModel.Strength);
    _ = StartGradedSourceAsync(loop);
  }

  // The preview build feeding the frame's compositor. Every exit path
  // re-checks the same model instance: a build that lands after a close or
  // a re-entry must not touch the new session.
  async Task StartGradedSourceAsync(Loop loop) {
    var model = _adjustModel;
    var error = await _adjustFrame.PrepareSourceAsync(loop);
    // The model is captured before the await and compared by reference afterwards. If adjust was
    // exited and re-entered while the build ran, the new session has a different model instance,
    // so this stale build is dropped.
    if (model == null || _adjustModel != model) return;
    if (error != null) { ShowError(error); return; }
    _adjustFrame.Apply(model.LookId, model.Strength, model.Speed);
  }

  // restorePreview=false on exits that tear the preview window down anyway
  // (navigation away, dock close): Dismiss/Open/Close bind it themselves.
  void ExitAdjust(bool restorePreview = true) {
    if (_adjustModel == null) return;
    _gradeDebounce.Stop();
    _swatches.Cancel();
    _adjustFrame.Close();
    _adjustModel = null;
    _adjust.Visibility = Visibility.Collapsed;
    _row.Visibility = Visibility.Visible;
    SetAcceptsKeyboard(false);
    ClearStatus();
    Layout();   // the panel returns the height the adjust strip borrowed
    if (restorePreview && _loop is { } loop) {
      _card.Bind(loop, OnDesktopLabel(loop), ShowFreeBadge(loop));   // restarts preview only if visible
    }
  }

  void OnGradeChanged() {
    // Restarting the timer means only the last grade change within 250 ms is applied to the frame.
    _gradeDebounce.Stop();
    _gradeDebounce.Start();
  }

  void OnGradeDebounce(object? sender, EventArgs e) {
    // The timer is stopped on its first tick, so each burst of changes applies once.
    _gradeDebounce.Stop();
    if (_adjustModel is { } m) _adjustFrame.Apply(m.LookId, m.Strength, m.Speed);
  }

  // Strength is never debounced: the whole ladder re-grades at once.
  void OnStrengthChanged() {
    if (_adjustModel is { } m) _swatches.Regrade(m.Strength);
  }

  void OnAdjustLayoutChanged() {
    Layout();   // the chip strip's height drives the host (DockAdjustLayout.ControlAreaHeight)
    // Only an open frame is moved, so this handler cannot reopen a frame that was closed.
    if (_adjustFrame.IsOpen) _adjustFrame.Place(CardBounds());
    var model = _adjustModel;
    SetAcceptsKeyboard(model != null && model.Phase == DockAdjustPhase.Naming);   // name field needs typing
  }

  void OnAdjustSaveRequested() {
    if (_loop is { } loop && _adjustModel != null) _ = SaveAdjustAsync(loop);
  }

  async Task SaveAdjustAsync(Loop loop) {
    var model = _adjustModel;
    if (model == null) return;
    // Name, speed, look and strength are copied before the await, so changes the user makes to the
    // model during the render do not alter what is being saved.
    string name = model.ResolvedName;
    double speed = model.RoundedSpeed;
    string look = model.LookId;
    double strength = model.Strength;
    model.BeginRendering();
    _adjust.Refresh();
    SetAcceptsKeyboard(false);
    // Render progress shows on the adjust strip itself, not on the status strip.
    var progress = new Progress<double>(fraction => {
      model.ReportProgress(fraction);
      _adjust.Refresh();
    });
    try {
      var edit = await LoopEditLibrary.Shared.CreateAsync(loop, speed, look, strength, name, progress);
      // The model is compared by reference, so leaving and re-entering adjust during the render
      // also counts as closed. The new session is not exited or replaced by this result.
      if (_adjustModel != model) return;   // closed mid-render: nothing to apply, nothing to restore
      ExitAdjust();
      EditSaved?.Invoke(edit);
    } catch (LoopEditRenderException failed) {
      Console.Error.WriteLine($"[DockPreviewWindow] adjust render failed: {failed.Message}");
      // Only the session that started the render may tear adjust down. Otherwise a late failure
      // would close a panel the user opened afterwards.
      if (_adjustModel == model) {
        ExitAdjust(restorePreview: false);
        EditRenderFailed?.Invoke(failed.Edit);
      } else {
        // The panel closed mid-render: offer the retry through a notice.
        NoticeDialog.Show(
          "This version didn't finish rendering.",
          $"\"{failed.Edit.Name}\"",
          "Try again",
          "OK",
          retry => {
            if (retry) EditRenderFailed?.Invoke(failed.Edit);
          });
      }
    } catch (Exception e) {
      // Closed mid-render: the panel has no surface left to report on.
      if (_adjustModel != model) {
        Console.Error.WriteLine($"[DockPreviewWindow] adjust render failed after the card closed: {e.Message}");
        NoticeDialog.Show(title: "Edit didn't save", detail: $"\"{loop.Name}\" couldn't be adjusted: {e.Message}");
        return;
      }
      // For a general failure on the same session, the panel stays open in a failed state, and
      // keyboard input is re-enabled so the name can be edited and saved again.
      model.Fail(e.Message);
      _adjust.Refresh();
      SetAcceptsKeyboard(true);
    }
  }

  void OnPreviewKeyDown(object? sender, KeyEventArgs e) {
    if (_adjustModel == null) return;
    // Keys are routed to the adjust panel only in adjust mode. Unhandled keys continue normally.
    if (_adjust.HandleKey(e)) e.Handled = true;
  }

  // WS_EX_NOACTIVATE is off while the name field is open for typing and
  // back on once the edit settles.
  void SetAcceptsKeyboard(bool accepts) {
    // This guard skips the style round-trip, and the Activate and focus calls, when the state is
    // unchanged.
    if (_acceptsKeyboard == accepts) return;
    _acceptsKeyboard = accepts;
    var handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
    // Before the native window exists there is no handle to restyle. The requested state is still
    // recorded in _acceptsKeyboard, so a repeated call with the same value stays a no-op.
    if (handle == nint.Zero) return;
    int ex = GetWindowLong(handle, GWL_EXSTYLE);
    // Clearing NOACTIVATE lets Activate() give the window keyboard focus for the name field.
    // Setting it again makes clicks non-activating once more.
    SetWindowLong(handle, GWL_EXSTYLE, accepts ? (ex & ~WS_EX_NOACTIVATE) : (ex | WS_EX_NOACTIVATE));
    if (accepts) {
      Activate();
      _adjust.FocusNameField();
    }
  }

  // ---- Displays popover --------------------------------------------------

  void OpenDisplaysPopover() {
    if (_loop is not { } loop) return;
    // Opening one popover closes the other, so only one floats over the row at a time.
    _playlists.Close();  // one popover at a time
    var infos = DisplayInfo.Enumerate().Select(d => new DockDisplayInfo(d.DeviceId, d.FriendlyName)).ToList();
    var rows = DockDisplayRows.Build(infos, loop.Id, App.Engine.GetLoopIdForDisplay, App.Engine.IsFrozen);
    _displays.Open(rows);
    PlacePopover(_displays, DockPreviewCircle.Displays, rows.Count);
  }

  void OpenPlaylistPopover() {
    if (_loop is not { } loop) return;
    _displays.Close();  // one popover at a time
    var playlists = PlaylistLibrary.Shared.Playlists;
    var rows = DockPlaylistRows.Build(playlists, new PlaylistItemRef(PlaylistItemRef.KindLoop, loop.Id));
    _playlists.Open(rows);
    PlacePopover(_playlists, DockPreviewCircle.Playlist, rows.Count);
  }

  void PlacePopover(FrameworkElement popover, DockPreviewCircle circle, int rowCount) {
    var centre = _row.CircleCentre(circle);
    double x = Canvas.GetLeft(_row) + centre.X, y = Canvas.GetTop(_row) + centre.Y;
    // The popover is positioned from the tapped circle's centre in canvas coordinates. The row
    // count and window width are passed so the placement can keep it inside the host.
    var origin = DockPopoverLayout.Place(new Point(x, y), rowCount, Width);
    Canvas.SetLeft(popover, origin.X);
    Canvas.SetTop(popover, origin.Y);
  }

  void OnDisplayToggled(string deviceId) {
    if (_loop is not { } loop || _ending.Active) return;
    if (_applyInFlight) { ShowError(ApplyBusyMessage); return; }
    // The "everywhere" row: the same full-set toggle the primary action uses.
    if (string.IsNullOrEmpty(deviceId)) { OnPrimaryPicked(); return; }
    var display = DisplayInfo.Enumerate().FirstOrDefault(d => d.DeviceId == deviceId);
    // The display may have been disconnected since the popover rows were built. In that case the
    // toggle does nothing.
    if (display == null) return;
    if (string.Equals(App.Engine.GetLoopIdForDisplay(deviceId), loop.Id, StringComparison.Ordinal)) {
      DockWallpaperApply.RemoveFromDisplay(deviceId);
      RenderRow();
      OpenDisplaysPopover();
    } else {
      _ = ApplyAsync(loop, async handler => {
        var result = await DockWallpaperApply.SetOnDisplayAsync(loop, deviceId, display.IsPrimary, handler);
        // The popover is rebuilt on failure so its rows go back to the engine's actual per-display
        // state.
        if (!result.Succeeded && IsShowing(loop)) OpenDisplaysPopover();
        return result;
      });
    }
  }

  void OnFreezeToggled(string deviceId) => _ = ToggleFreezeAsync(deviceId);

  async Task ToggleFreezeAsync(string deviceId) {
    // Freeze toggle failures are logged, not shown.
    try {
      if (string.IsNullOrEmpty(deviceId)) {
        // Unfreeze all only when every display is frozen. Any mix, or none frozen, freezes all.
        // With no displays, All() is true and unfreeze runs.
        bool everyFrozen = DisplayInfo.Enumerate().All(d => App.Engine.IsFrozen(d.DeviceId));
        if (everyFrozen) await App.Engine.UnfreezeAllAsync();
        else await App.Engine.FreezeAllAsync(FreezeSource.Manual);
      } else if (App.Engine.IsFrozen(deviceId)) {
        await App.Engine.UnfreezeDisplayAsync(deviceId);
      } else {
        await App.Engine.FreezeDisplayAsync(deviceId, FreezeSource.Manual);
      }
    } catch (Exception e) {
      Console.Error.WriteLine($"[DockPreviewWindow] freeze toggle failed: {e.Message}");
    }
    // The popover is refreshed whether the toggle succeeded or failed, so it reflects the engine's
    // current freeze state.
    if (_displays.IsOpen) OpenDisplaysPopover();
  }

  void OnPlaylistToggled(string playlistId) {
    if (_loop is not { } loop) return;
    var playlist = PlaylistLibrary.Shared.ById(playlistId);
    if (playlist == null) return;
    // Remove if present, else append.
    var itemRef = new PlaylistItemRef(PlaylistItemRef.KindLoop, loop.Id);
    // Remove returns false when the item was absent, so a single call decides between removing and
    // appending.
    if (!playlist.Items.Remove(itemRef)) playlist.Items.Add(itemRef);
    PlaylistLibrary.Shared.Upsert(playlist);
    OpenPlaylistPopover();
  }

  void OnNewPlaylistRequested() {
    if (_loop is not { } loop) return;
    _playlists.Close();
    PlaylistBuilderRequested?.Invoke(loop);
  }

  // ---- Backdrop click-away -----------------------------------------------

  void OnBackdropClicked(object sender, MouseButtonEventArgs e) {
    // The first click-away only closes open popovers. A second click dismisses the window.
    if (_displays.IsOpen || _playlists.IsOpen) {
      _displays.Close();
      _playlists.Close();
    } else {
      Dismiss();
    }
  }

  // ---- Progress/error strip ----------------------------------------------

  void ShowError(string message) {
    _error.Text = message;
    _error.Visibility = Visibility.Visible;
    // An error replaces the progress bar, since both use the same strip.
    _progress.Visibility = Visibility.Collapsed;
  }

  void ClearStatus() {
    _error.Visibility = Visibility.Collapsed;
    _progress.Visibility = Visibility.Collapsed;
    _progress.Value = 0;
  }

  void OnClosed(object? sender, EventArgs e) {
    ExitAdjust(restorePreview: false);
    // The frame is disposed, not just closed, because the window will not be reopened after
    // Closed.
    _adjustFrame.Dispose();     // app-shutdown safety: no open transient windows
    _card.StopPreview();
    _purchasePoll?.Cancel();
    _purchasePoll?.Dispose();
    // The engine and entitlement singletons outlive this window. Unsubscribing stops them from
    // holding it and calling into a closed window.
    App.Engine.PlaybackStateChanged -= OnEngineChanged;
    App.Engine.FreezeStateChanged -= OnEngineChanged;
    EntitlementManager.Shared.StateChanged -= OnEngineChanged;
  }

  /// <summary>
  /// This returns null when there is no current application or the key is missing, and callers fall
  /// back to a fixed brush.
  /// </summary>
  static T? Resource<T>(string key) where T : class => System.Windows.Application.Current?.TryFindResource(key) as T;
}
