using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using WF = System.Windows.Forms;
using DORDEDOR.Auth;
using DORDEDOR.Cache;
using DORDEDOR.Engine;
using DORDEDOR.Models;
using DORDEDOR.Services;
using DORDEDOR.Startup;
using DORDEDOR.Tray;
using DORDEDOR.Utilities;
using DORDEDOR.Views;

namespace DORDEDOR;

/// <summary>
/// DORDEDOR desktop wallpaper app. The app shell is one "dock": the library
/// browser, with preview, playlist and notice windows opened over it.
/// </summary>
public partial class App : System.Windows.Application
{
    // ─── Static singletons — created once, shared across every window ───
    public static WallpaperEngine Engine { get; }
    public static TrayManager Tray { get; }
    public static OcclusionMonitor Occlusion { get; }
    /// <summary>Pauses/resumes with any video/game recorder already running.</summary>
    public static DORDEDOR.Services.RecorderPresenceMonitor RecorderPresence { get; }

    /// <summary>
    /// What started the next loop play. Transient state set by call sites
    /// right before a play, then read at the single analytics subscription below.
    /// </summary>
    private static string? _nextLoopSource;

    /// <summary>Call this immediately before any `Engine.Play` to tag its analytics source.</summary>
    public static void MarkNextPlaySource(string source) { _nextLoopSource = source; }

    /// <summary>Call this when a play attempt fails so the next un-tagged play
    /// doesn't inherit stale intent.</summary>
    public static void ClearNextPlaySource() { _nextLoopSource = null; }

    /// <summary>
    /// Classify a play as whole desktop vs single display for the engine-level analytics handler.
    /// Takes a pre-enumerated display list (not a fresh call) so the emitted scope and the
    /// emitted displayCount always agree.
    /// </summary>
    private static string ResolveStartScope(string deviceId, string loopId, IReadOnlyList<DisplayDescriptor> displays)
    {
        // The all-displays check runs before the source check, so every display is queried even on
        // a restore. An empty display list makes All() true, which yields "all" unless the play is
        // tagged "auto_restore".
        var wholeDesktopAlready = displays.All(d => Engine.GetLoopIdForDisplay(d.DeviceId) == loopId);
        // A restore is reported under its own scope whatever the display layout, so restored plays
        // are never counted as user-chosen single or whole-desktop plays.
        if (_nextLoopSource == "auto_restore") return "auto_restore";
        if (!wholeDesktopAlready) return "single_display";
        return "all";
    }

    /// <summary>
    /// Guards against restoring twice in one session. It is set by RestoreLastLoop itself and
    /// cleared on sign-out, so signing in again restores once more.
    /// </summary>
    private bool _didRestoreThisSession;

    private DockWindow? _dockWindow;
    private DockPreviewWindow? _previewWindow;
    private DockPlaylistWindow? _playlistWindow;
    private DockPlaylistBuilderWindow? _playlistBuilder;
    private DockLockedNoticeWindow? _lockedNotice;
    private static System.Threading.Mutex? _singleInstanceMutex;
    private DispatcherTimer? _updateCheckTimer;
    private static readonly string CrashLogPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "DORDEDOR", "crash.log");

    /// <summary>
    /// The static constructor builds the engine before the monitors that take it as a constructor
    /// argument, so Occlusion and RecorderPresence always see a non-null Engine.
    /// </summary>
    static App()
    {
        Engine = new WallpaperEngine();
        Tray = new TrayManager();
        Occlusion = new OcclusionMonitor(Engine);
        RecorderPresence = new DORDEDOR.Services.RecorderPresenceMonitor(Engine);
        StartupDiagnostics.Initialize();
        CrashReporter.Initialize();
        StartupDiagnostics.Trace("App cctor: diagnostics wired");
    }

    /// <summary>
    /// Loop the user was trying to unlock when the subscription modal
    /// opened — offered again once the subscription is confirmed.
    /// </summary>
    private static string? _pendingUnlockLoopId;
    /// <summary>
    /// True while a checkout confirmation is already in flight. Stops a
    /// second URL from starting an overlapping poll.
    /// </summary>
    private bool _confirmingSubscription;
    private DockUploadPreviewWindow? _uploadPreview;
    private DockEditPreviewWindow? _editPreview;
    private SettingsWindow? _settingsWindow;

    /// <summary>
    /// Single instance UX + the custom URL protocol relay. A second launch
    /// hands its URL to the running instance and exits.
    /// </summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        StartupDiagnostics.Trace("OnStartup entered");
        // AppContext switches are generally read when the input stack first initialises, so this
        // must run before any window is created to take effect.
        base.OnStartup(e);
        // We never interact with the Pen/Stylus layer — disable it process-wide.
        AppContext.SetSwitch("Switch.System.Windows.Input.Stylus.DisableStylusAndTouchSupport", true);

        // Merged-dictionary safety: a source that fails to load is healed
        // and reported rather than breaking every StaticResource lookup.
        foreach (var healed in ResourceGuard.EnsureLoaded(Resources))
        {
            AnalyticsService.ResourceDictionaryMissing(healed.Source, healed.Recovered);
        }

        // A missing font family needs aliasing to an installed fallback.
        int substituted = FontGuard.EnsureFontsOrFallback(Resources);
        if (substituted > 0)
        {
            AnalyticsService.FontFallback(substituted);
        }

        // Crash handling — last-resort handlers only. Crashes are written
        // to a local log and reported; the process is left alive afterwards
        // so the wallpaper keeps playing even if the UI fails.
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        // SetObserved in the handler keeps an unobserved faulted task from escalating, in line
        // with keeping the process alive.
        TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
        AppDomain.CurrentDomain.UnhandledException += OnDomainUnhandledException;
        // ProcessExit also fires on paths that skip OnExit, so the shutdown note is recorded
        // either way. When both run, NoteShutdown is called twice.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => CrashReporter.NoteShutdown();

        // The mutex is created with initial ownership and held in a static field so it stays owned
        // for the life of the process. Only the first instance gets createdNew == true.
        _singleInstanceMutex = new System.Threading.Mutex(true, "DORDEDOR_SingleInstance_{8F6A42B1-D5E7-4C3A-9B1F-2E8D6A0C5F47}", out var createdNew);
        if (!createdNew)
        {
            // Another instance owns the singleton. If we were launched via a
            // protocol activation, hand it over; either way, exit.
            StartupDiagnostics.Trace("OnStartup: another instance owns mutex, exiting");
            // Only an argument that parses as a protocol link is relayed, so a second plain launch
            // simply exits. The 5000 is the timeout passed to the relay send.
            if (e.Args.Length > 0 && ProtocolLink.Parse(e.Args[0]) is not null)
            {
                ProtocolRelay.Send(ProtocolRelay.DefaultPipeName, e.Args[0], 5000);
            }
            // Shutdown runs before ShutdownMode is changed, so this secondary instance exits
            // without ever creating the tray or the engine hooks.
            Shutdown();
            return;
        }
        // Created here, on the UI thread, once this is the only instance (a relaying launch restores
        // no session): AuthManager raises StateChanged on the context it was created on.
        _ = AuthManager.Shared;
        // The app lives in the tray with windows that hide and show, so closing the last window
        // must not end the process. Only an explicit Shutdown ends it.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        // Protocol relay channel for URLs handed over by a second launch.
        ProtocolRelay.Listen(ProtocolRelay.DefaultPipeName, delegate (string url)
        {
            // The relay callback may run on a pipe thread, so the URL is marshalled to the
            // dispatcher before any UI or state is touched.
            Dispatcher.BeginInvoke((Action)delegate { HandleProtocolUrl(url); });
        });

        if (e.Args.Length > 0)
        {
            // Dispatched so the handler doesn't run inside OnStartup's own
            // synchronous stack.
            Dispatcher.BeginInvoke((Action)delegate { HandleProtocolUrl(e.Args[0]); });
        }
        StartupManager.RegisterUrlScheme();

        // Any gated feature without an entitlement reaches the one
        // subscription modal.
        Action<string?> openUnlockModalFrom = ShowSubscriptionModalOverDock;

        // All of these entry points share a single modal. Only the trial-expiry path passes a
        // source tag, and the others pass null.
        SubscriptionNudge.OpenFullLibrary = () => openUnlockModalFrom(null);
        SignInSubscribePitch.OpenSubscribeModal = () => openUnlockModalFrom(null);
        SubscriptionReminder.OpenFullLibrary = () => openUnlockModalFrom(null);
        TrialLifecycle.OpenSubscribeModal = () => openUnlockModalFrom("trial_expiry");

        // ─── Tray setup ───
        try
        {
            Tray.Initialize();
            Tray.OpenWindowRequested += ToggleDockWindow;
            // The order matters here: the recorder monitor is stopped and playtime recorded before
            // the engine stops, then the app shuts down. OnExit repeats the stop and the playtime
            // note, and those repeats are wrapped in try.
            Tray.QuitRequested += () =>
            {
                try { RecorderPresence.Stop(); } catch { }
                AnalyticsService.NotePlaytimeQuit();
                Engine.Stop();
                Shutdown();
            };
            Tray.ShowDockRequested += ShowDockOrSignIn;
            Tray.DockEdgeRequested += delegate (DockEdge edge)
            {
                DockPlacement.SaveEdge(edge);
                _dockWindow?.ApplyPlacement(edge);
                // The edge is saved before the gate, so a signed-out user's choice still persists
                // and is applied once the dock exists.
                ThroughSignInGate(ShowDockWindow);
            };
            Tray.UpgradeRequested += delegate (string source) { ShowSubscriptionModalOverDock(source); };
            Tray.SettingsRequested += ShowSettingsWindow;
            Tray.CheckForUpdatesRequested += delegate { UpdateChecker.Shared.CheckAsync(false); };
            Tray.AboutRequested += ShowAboutWindow;
            Tray.FreezeAllRequested += delegate { Engine.FreezeAllAsync(FreezeSource.Manual); };
            Tray.UnfreezeAllRequested += delegate { Engine.UnfreezeAllAsync(true); };
            Tray.AboutPerfRequested += delegate (bool gpuPerApp)
            {
                // Invoke rather than BeginInvoke, so the tray event can come from any thread and
                // returns only once the window is shown.
                Dispatcher.Invoke(() =>
                {
                    var w = new PerfExplainerWindow(gpuPerApp);
                    w.Show();
                    w.Activate();
                });
            };
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"[App] Tray init failed: {ex}");
        }

        // This handler reads _nextLoopSource, which the restore path clears in a finally block. A
        // play raised after that clear is therefore reported as "auto_restore", because the null
        // falls back to that value.
        Engine.LoopStartedOnDisplay += (deviceId, loopId) =>
        {
            var loop = LoopCatalog.Shared.Loops.FirstOrDefault(l => l.Id == loopId);
            // A loop id missing from the catalog, such as an import or edit, gets no analytics, no
            // breadcrumb and no play record from this handler; the loop it replaced on the display
            // stops counting play time.
            if (loop == null) { AnalyticsService.LoopStoppedOnDisplay(deviceId, "replaced"); return; }
            // Which display this play actually put on screen.
            var displays = DisplayInfo.Enumerate();
            var display = displays.FirstOrDefault(d => d.DeviceId == deviceId);
            var scope = ResolveStartScope(deviceId, loopId, displays);
            var source = _nextLoopSource ?? "auto_restore";
            // Crash attribution: remember what was playing and across how
            // many displays.
            CrashReporter.RecordBreadcrumb(loopId, displays.Count);
            AnalyticsService.LoopPlayedOnDisplay(
                loopId, loop.Name, loop.Free,
                scope, source, displays.Count, display?.FriendlyName, deviceId);
            // Same trigger point as the analytics call above — covers every
            // play path through this one event.
            CloudFunctions.RecordLoopPlayAsync(loopId);
        };
        Engine.LoopStoppedOnDisplay += (deviceId, loopId, reason) =>
        {
            AnalyticsService.LoopStoppedOnDisplay(deviceId, reason);
        };
        // A monitor plugged in or unplugged mid-session: re-run the
        // resolution-upgrade check against the new display set.
        Engine.DisplaysChanged += () => ResolutionUpgrade.CheckAsync();
        // Restore and unfreeze replay skip loops the current entitlement doesn't allow. Set before
        // any restore or play, so no replay (a resumed playlist's included) runs without it.
        Engine.ShouldSkipPaidLoop = loopId =>
        {
            if (LoopEditLibrary.IsEngineEditId(loopId))
                return !EntitlementManager.Shared.HasActiveSubscription;
            var gateLoop = LoopCatalog.Shared.GateLoopById(loopId);
            return gateLoop is { } && !EntitlementManager.Shared.IsPlaybackAllowed(gateLoop);
        };

        // Newly-published catalog entries get the same check.
        LoopCatalog.Shared.Changed += () => Dispatcher.BeginInvoke((Func<Task>)ResolutionUpgrade.CheckAsync);

        // React to sign-in/sign-out.
        AuthManager.Shared.StateChanged += () =>
        {
            if (AuthManager.Shared.IsSignedIn)
            {
                if (AuthManager.Shared.Uid is string stateChangedUid)
                    CacheManager.Shared.SetUser(stateChangedUid);
                EntitlementManager.Shared.RefreshAsync();
                // Sign-in can raise StateChanged more than once. The flag keeps the restore and
                // the signed-in sync to the first signed-in notification of the session.
                if (!_didRestoreThisSession)
                {
                    _didRestoreThisSession = true;
                    RestoreLastLoop();
                    UserStateSync.NoteSignedIn();
                }
                LoopCatalog.Shared.FetchAsync();
                LoopEditLibrary.Shared.RefreshAsync();
            }
            else
            {
                // Resetting the flag means the next sign-in restores that user's wallpaper.
                _didRestoreThisSession = false;
                // A playlist started from the dock must not keep running
                // after signing out.
                PlaylistEngine.Shared.Deactivate(false);
                // Playback stops and the stored wallpaper keys are removed before the cache is
                // switched, so the next user never restores this user's wallpaper.
                Engine.Stop();
                DORDEDOR.Services.EntitlementManager.Shared.Clear();
                Preferences.Remove("lastLoopId");
                Preferences.Remove("customWallpaperVideoId");
                Preferences.Remove("customWallpaperName");
                DisplayAssignments.Shared.ClearAll();
                CacheManager.Shared.ClearUser();
                LoopEditLibrary.Shared.ClearUser();
                // A visible library returns to the sign-in card.
                Dispatcher.Invoke(() =>
                {
                    // Only a visible dock is swapped for sign-in. A hidden dock stays hidden until
                    // it is next requested.
                    if (_dockWindow is not { IsVisible: true }) return;
                    _dockWindow.Hide();
                    DockSignInWindow.OpenThen(ShowDockWindow);
                });
            }
        };

        // React to entitlement changes — if the user just cancelled
        // in-session, drop the paid content they no longer own.
        DORDEDOR.Services.EntitlementManager.Shared.StateChanged += () =>
        {
            Dispatcher.Invoke(EvaluateEntitlementForPlayback);
        };
        // Three handlers sit on the same event: the playback sweep runs on the dispatcher, and the
        // trial evaluation and the upsells run on whatever thread raised the event.
        DORDEDOR.Services.EntitlementManager.Shared.StateChanged += DORDEDOR.Services.TrialLifecycle.Evaluate;
        DORDEDOR.Services.EntitlementManager.Shared.StateChanged += EvaluateUpsells;
        // Start is called only after the handlers are attached, so the first state notification
        // is not missed.
        DORDEDOR.Services.EntitlementManager.Shared.Start();
        EntitlementPlaybackStopped += OnEntitlementPlaybackStopped;

        DORDEDOR.Utilities.TaskbarPresence.Watch();

        if (AuthManager.Shared.IsSignedIn)
        {
            LoopCatalog.Shared.FetchAsync();
            // `--background` is the launch-at-login marker — there the
            // restore waits until the desktop has settled.
            if (e.Args.Contains("--background", StringComparer.Ordinal))
                _ = WaitForIdleThenRestore();
            else
                RestoreLastLoop();
            LoopEditLibrary.Shared.RefreshAsync();
        }
        Occlusion.Start();
        RecorderPresence.Start();

        AnalyticsService.SendPendingPlaytimeFromLastRun();

        // Sync the wallpaper the user ended on from this single
        // observation point, so individual play call sites don't each
        // need to remember.
        Engine.LoopStartedOnDisplay += (_, loopId) =>
        {
            try
            {
                (string normalizedId, string loopName) = DORDEDOR.Services.UserStateSync.NormalizeForSync(
                    loopId, LoopCatalog.Shared.Loops);
                DORDEDOR.Services.UserStateSync.NoteWallpaperChanged(normalizedId, loopName);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"[App] UserStateSync sync failed: {ex}");
            }
        };
        // Hook the Explorer-restart watch ONCE at startup, not
        // inside the play call.
        Engine.InitializeExplorerRestartWatch();

        AnalyticsService.FirstOpenIfNeeded();
        AnalyticsService.AppLaunched();
        // Wrapped — display enumeration failing must not skip everything below it.
        try
        {
            var (resolutions, displayCount, primaryRefreshHz) = DORDEDOR.Engine.DisplayInfo.ProfileForAnalytics();
            AnalyticsService.DisplayProfile(resolutions, displayCount, primaryRefreshHz);
        }
        catch { }
        // Ships a pending crash report from the previous session — not awaited.
        CrashReporter.UploadPendingInBackground();
        // Notices feed — checked after launch but deferred (not awaited)
        // so startup stays responsive.
        _ = Task.Run(async () =>
        {
            await Task.Delay(TimeSpan.FromSeconds(4));
            await NoticesService.CheckAsync();
        });
        var launchCheck = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(3)
        };
        // A one-shot timer: it stops itself on the first tick, then runs a single update check
        // three seconds after launch.
        launchCheck.Tick += (_, _) =>
        {
            launchCheck.Stop();
            UpdateChecker.Shared.CheckAsync(true);
        };
        launchCheck.Start();

        // The recurring check runs every 24 hours for as long as the app stays resident.
        _updateCheckTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromHours(24)
        };
        _updateCheckTimer.Tick += (_, _) => UpdateChecker.Shared.CheckAsync(true);
        _updateCheckTimer.Start();

        // A background launch shows no dock and no onboarding, so the app starts in the tray only.
        if (!e.Args.Contains("--background", StringComparer.Ordinal))
        {
            ShowDockOrSignIn();
            ShowOnboardingIfFirstRun();
        }
        StartupDiagnostics.Trace("OnStartup complete");
        StartupDiagnostics.MarkStartupComplete();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Each teardown step is wrapped on its own, so one failure cannot stop the later ones or
        // the shutdown note.
        try { Tray.Dispose(); } catch { }
        try { RecorderPresence.Stop(); } catch { }
        try { AnalyticsService.NotePlaytimeQuit(); } catch { }
        CrashReporter.NoteShutdown();
        base.OnExit(e);
    }

    /// <summary>Acts on a parsed dordedor:// URL: a checkout return either
    /// confirms the subscription or refreshes it in the background.</summary>
    private void HandleProtocolUrl(string url)
    {
        var link = ProtocolLink.Parse(url);
        // Links that are not checkout links are ignored.
        if (link == null || !link.IsCheckout) return;
        DORDEDOR.Utilities.StartupDiagnostics.Trace("[protocol] checkout return, status=" + (link.Status ?? "none"));
        // The subscription state is read before NoteCheckoutReturn changes anything, because
        // ShouldConfirm compares against the state as it was.
        bool wasSubscribed = AuthManager.Shared.IsSubscribed;
        if (link.IsCompletedCheckout)
        {
            AuthManager.Shared.NoteCheckoutReturn();
        }
        if (SubscribeConfirmation.ShouldConfirm(link, wasSubscribed))
            ConfirmSubscription();
        else
        {
            // A background refresh only, with no card shown and nothing waiting on the result.
            _ = PollSubscriptionAsync();
        }
    }

    /// <summary>Pull the web checkout's result down. Polls briefly: the
    /// result lands a few seconds after the return.</summary>
    private static Task PollSubscriptionAsync() => Task.Run(async () =>
    {
        // The arguments 8 and 2.5 are passed to the activation poll, and the entitlement refresh
        // runs only after that poll completes.
        await AuthManager.Shared.PollForActivationAsync(8, 2.5);
        await EntitlementManager.Shared.RefreshAsync();
    });

    /// <summary>
    /// Shows the subscribed card and confirms the subscription behind it.
    /// A second URL while the confirmation already runs is ignored — the
    /// guard is set on the dispatcher thread before the first await.
    /// </summary>
    private void ConfirmSubscription()
    {
        // The loop the user was unlocking is resolved now, so the card can offer it once
        // confirmation succeeds.
        var loop = _pendingUnlockLoopId != null
            ? LoopCatalog.Shared.LoopById(_pendingUnlockLoopId)
            : null;
        DockSubscribedWindow? card = null;
        // The card's retry action calls ConfirmAsync again, and the busy flag turns that call into
        // a no-op while a confirmation is still running.
        card = DockSubscribedWindow.Open(
            loop?.Name,
            () => _ = ConfirmAsync(),
            () =>
            {
                // With no pending loop, the "open loop" action does nothing. Otherwise it clears
                // the pending id so the loop is offered only once.
                if (loop is null) return;
                _pendingUnlockLoopId = null;
                ShowDockWindow();
                _playlistWindow?.Dismiss();
                _uploadPreview?.Dismiss();
                _editPreview?.Dismiss();
                _lockedNotice?.Dismiss();
                PreviewWindowInstance().OpenAndSet(loop);
            },
            ShowDockWindow);
        _ = ConfirmAsync();

        async Task ConfirmAsync()
        {
            // The check and the set happen with no await in between, so two calls on the
            // dispatcher cannot both pass the check.
            if (_confirmingSubscription) return;
            _confirmingSubscription = true;
            try
            {
                card?.Show(SubscribePhase.Confirming);
                await PollSubscriptionAsync();
            }
            catch (Exception ex)
            {
                StartupDiagnostics.Trace("[protocol] confirmation poll failed: " + ex.Message);
            }
            finally { _confirmingSubscription = false; }
            // The card is updated outside the try block, so it always leaves the Confirming phase,
            // even when the poll throws.
            card?.Show(AuthManager.Shared.IsSubscribed
                ? SubscribePhase.Active
                : SubscribePhase.Delayed);
        }
    }

    /// <summary>Set once the launch's nudge and reminder have been evaluated.</summary>
    private bool _launchUpsellsEvaluated;

    /// <summary>
    /// The upsells run after an entitlement refresh that completed while signed in: the sign-in
    /// pitch after each one, the nudge and the reminder once per launch.
    /// </summary>
    private void EvaluateUpsells()
    {
        var entitlement = EntitlementManager.Shared;
        if (AuthManager.Shared.Uid is not string uid || entitlement.LastRefreshDate is null) return;
        bool statusConfirmed = entitlement.LastRefreshError is null;
        SignInSubscribePitch.EvaluateAfterSignIn(uid, statusConfirmed, entitlement.HasFullAccess);
        // An unconfirmed status would read a subscriber as unsubscribed, so the launch's
        // evaluation waits for a confirmed one.
        if (!statusConfirmed || _launchUpsellsEvaluated) return;
        _launchUpsellsEvaluated = true;
        SubscriptionNudge.EvaluateOnLaunch(uid, entitlement.IsPayingSubscriber, entitlement.HasFullAccess);
        SubscriptionReminder.EvaluateOnLaunch(uid, statusConfirmed, entitlement.HasFullAccess);
    }

    /// <summary>
    /// Shows the onboarding window until the user has seen it.
    /// </summary>
    private static void ShowOnboardingIfFirstRun()
    {
        // This is an exact, case-sensitive match on the stored string "True". Any other stored
        // value, or none, shows onboarding again.
        if (Preferences.Get("hasSeenOnboarding") == "True") return;
        new OnboardingWindow { Topmost = true }.Show();
    }

    // ─── Dock window (main picker surface) ───

    private void ShowDockOrSignIn()
    {
        ThroughSignInGate(ShowDockWindow);
    }

    /// <summary>
    /// Single entry for the tray's open-window item — toggles the picker.
    /// </summary>
    public void ToggleDockWindow()
    {
        ThroughSignInGate(() =>
        {
            DockWindowInstance().ToggleVisibility();
        });
    }

    /// <summary>
    /// Shared sign-in gate: a signed-out user is taken to sign in first,
    /// then to the dock.
    /// </summary>
    private void ThroughSignInGate(Action then)
    {
        if (!AuthManager.Shared.IsSignedIn)
        {
            // Whatever `then` is, a signed-out user always lands on the dock after signing in, and
            // `then` itself is dropped.
            DockSignInWindow.OpenThen(delegate { ShowDockWindow(); });
            return;
        }
        then();
    }

    public void ShowDockWindow()
    {
        var wnd = DockWindowInstance();
        // ToggleVisibility is called only when the dock is hidden, so this call shows the dock and
        // never hides it.
        if (!wnd.IsVisible) wnd.ToggleVisibility();
    }

    /// <summary>
    /// One shared instance, not recreated per click.
    /// </summary>
    private DockUploadPreviewWindow UploadPreviewInstance()
    {
        if (_uploadPreview is not null) return _uploadPreview;

        var instance = new DockUploadPreviewWindow();
        instance.SetRequested += DockWallpaperApply.SetImport;
        instance.SetFinished += delegate { _dockWindow?.FinishSet(); };
        instance.RemoveRequested += DockWallpaperApply.RemoveFromAll;
        instance.NewPlaylistRequested += delegate { OpenPlaylistBuilder(null, null); };
        instance.DeleteRequested += delegate (UserVideo video)
        {
            // Removing an upload that is playing cannot leave the machine
            // repeating a file that no longer exists anywhere the dock lists.
            if (DockWallpaperApply.IsShowingImport(video)) DockWallpaperApply.RemoveFromAll();
            UserVideoLibrary.Shared.RemoveVideo(video.Id);
            _dockWindow?.Refresh();
        };
        _uploadPreview = instance;
        return instance;
    }

    private DockEditPreviewWindow EditPreviewInstance()
    {
        if (_editPreview is not null) return _editPreview;

        var instance = new DockEditPreviewWindow();
        // SetRequested is assigned rather than subscribed with +=, so a single handler both
        // performs the set and returns its result.
        instance.SetRequested = SetEditFromShelfAsync;
        instance.SetFinished += delegate { _dockWindow?.FinishSet(); };
        instance.RemoveRequested += DockWallpaperApply.RemoveFromAll;
        instance.DeleteRequested += delegate (LoopEdit edit)
        {
            NoticeDialog.Show(
                "Delete this version?",
                $"\"{edit.Name}\" will be deleted. This can't be undone.",
                "Delete", "Cancel", confirmed => { if (confirmed) _ = DeleteEditAsync(edit); }, false);
        };
        _editPreview = instance;
        return instance;
    }

    private async Task DeleteEditAsync(LoopEdit edit)
    {
        // The edit is taken off screen before the delete is attempted. If the delete then fails,
        // the wallpaper stays removed.
        if (DockWallpaperApply.IsShowingEdit(edit)) DockWallpaperApply.RemoveFromAll();
        try
        {
            await LoopEditLibrary.Shared.DeleteAsync(edit.Id);
        }
        catch (Exception exception)
        {
            // The continuation may resume off the UI thread, so the error dialog is marshalled to
            // the dispatcher.
            await Dispatcher.InvokeAsync(() => NoticeDialog.Show(
                "Couldn't delete this version", exception.Message));
            return;
        }
        // The card is closed and the dock refreshed only after a successful delete.
        _editPreview?.Dismiss();
        _dockWindow?.Refresh();
    }

    /// <summary>
    /// The edit shelf card's SET button — reports a failure to the user.
    /// </summary>
    private async Task<bool> SetEditFromShelfAsync(LoopEdit edit)
    {
        var result = await DockWallpaperApply.SetEditAsync(edit);
        // A failure that carries no message returns false without showing any dialog.
        if (!result.Succeeded && result.Error is string error)
        {
            await Dispatcher.InvokeAsync(() => NoticeDialog.Show(
                "Couldn't set this wallpaper", error));
        }
        return result.Succeeded;
    }

    /// <summary>
    /// The dock window — created once, then reused/reshown on every later
    /// call.
    /// </summary>
    private DockWindow DockWindowInstance()
    {
        if (_dockWindow is not null) return _dockWindow;

        _dockWindow = new DockWindow();
        _dockWindow.LoopPicked += delegate (Loop loop)
        {
            _playlistWindow?.Dismiss();
            _uploadPreview?.Dismiss();
            _editPreview?.Dismiss();
            // Sibling cards are dismissed first so that only one card sits over the dock at a
            // time.
            PreviewWindowInstance().Open(loop);
        };
        _dockWindow.LockedFeatureBlocked += ShowLockedNotice;
        _dockWindow.SettingsRequested += ShowSettingsWindow;
        _dockWindow.UpgradeRequested += delegate (string source) { ShowSubscriptionModalOverDock(source); };
        _dockWindow.PlaylistPicked += delegate (Playlist playlist)
        {
            _previewWindow?.Dismiss();
            _uploadPreview?.Dismiss();
            _editPreview?.Dismiss();
            PlaylistWindowInstance().Open(playlist);
        };
        _dockWindow.ImportPicked += delegate (UserVideo video)
        {
            _previewWindow?.Dismiss();
            _playlistWindow?.Dismiss();
            _editPreview?.Dismiss();
            UploadPreviewInstance().Open(video, DockWallpaperApply.IsShowingImport(video));
        };
        _dockWindow.EditPicked += OpenEditCard;
        _dockWindow.NewPlaylistRequested += delegate { OpenPlaylistBuilder(null, null); };
        _dockWindow.TilePicked += delegate (PlaylistItemRef item)
        {
            _playlistBuilder?.Toggle(item);
        };
        _dockWindow.IsVisibleChanged += delegate (object _, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            // When the dock is hidden, every card anchored to it is closed and any builder
            // selection is cancelled.
            if (e.NewValue is bool v && !v)
            {
                _previewWindow?.Dismiss();
                _playlistWindow?.Dismiss();
            _uploadPreview?.Dismiss();
            _editPreview?.Dismiss();
                _lockedNotice?.Dismiss();
                _playlistBuilder?.Cancel();
            }
        };
        return _dockWindow;
    }

    /// <summary>A user-made edit's shelf card.</summary>
    private void OpenEditCard(LoopEdit edit)
    {
        // Gated users get the locked notice instead of the edit card.
        if (Views.DockLockedNotice.IsGated(DORDEDOR.Services.EntitlementManager.Shared.HasActiveSubscription))
        {
            ShowLockedNotice(DockLockedEntry.AdjustedShelfTile);
            return;
        }
        _previewWindow?.Dismiss();
        _playlistWindow?.Dismiss();
        _uploadPreview?.Dismiss();
        EditPreviewInstance().Open(edit, DockWallpaperApply.IsShowingEdit(edit));
    }
    private DockPreviewWindow PreviewWindowInstance()
    {
        if (_previewWindow is not null) return _previewWindow;
        _previewWindow = new DockPreviewWindow();
        _previewWindow.UnlockRequested += delegate (string source, Loop loop)
        {
            // The modal clears _pendingUnlockLoopId, so the id is set only after the modal opens.
            // Swapping the two lines would lose the id.
            ShowSubscriptionModalOverDock(source);
            _pendingUnlockLoopId = loop.Id;
        };
        _previewWindow.LockedFeatureBlocked += ShowLockedNotice;
        _previewWindow.SetFinished += delegate { _dockWindow?.FinishSet(); };
        _previewWindow.EditRenderFailed += delegate (LoopEdit edit)
        {
            // Back to the edit card this preview was opened from.
            ShowDockWindow();
            OpenEditCard(edit);
        };
        _previewWindow.EditSaved += delegate (LoopEdit edit)
        {
            // The new edit joins the Adjusted shelf and its card opens in place of the preview.
            _dockWindow?.Refresh();
            OpenEditCard(edit);
        };
        _previewWindow.PlaylistBuilderRequested += delegate (Loop loop)
        {
            OpenPlaylistBuilder(null, new PlaylistItemRef("loop", loop.Id));
        };
        return _previewWindow;
    }

    private DockPlaylistWindow PlaylistWindowInstance()
    {
        if (_playlistWindow is not null) return _playlistWindow;
        _playlistWindow = new DockPlaylistWindow();
        _playlistWindow.LockedFeatureBlocked += ShowLockedNotice;
        _playlistWindow.EditRequestedFor += delegate (Playlist playlist)
        {
            OpenPlaylistBuilder(playlist, null);
        };
        return _playlistWindow;
    }

    /// <summary>
    /// One shared builder instance: "+ new playlist" (no `existing`), a
    /// preview's add-to-playlist (with a `seed` item) and a playlist
    /// window's "Edit playlist" all route here.
    /// </summary>
    private void OpenPlaylistBuilder(Playlist? existing, PlaylistItemRef? seed)
    {
        if (Views.DockLockedNotice.IsGated(DORDEDOR.Services.EntitlementManager.Shared.HasActiveSubscription))
        {
            ShowLockedNotice(DockLockedEntry.NewPlaylistTile);
            return;
        }
        var dock = DockWindowInstance();
        if (_playlistBuilder is null)
        {
            _playlistBuilder = new DockPlaylistBuilderWindow();
            // The builder's selection drives the dock's pick mode, and dismissing the builder
            // clears it with null. `dock` is captured once, which holds because the dock instance
            // is never replaced.
            _playlistBuilder.SelectionChanged += delegate (IReadOnlySet<PlaylistItemRef> picked)
            {
                dock.SetPickMode(picked);
            };
            _playlistBuilder.Dismissed += delegate { dock.SetPickMode(null); };
            _playlistBuilder.Saved += delegate (Playlist playlist)
            {
                // An edit of the running playlist takes its new frequency now.
                if (PlaylistEngine.Shared.ActivePlaylistId == playlist.Id) PlaylistEngine.Shared.RefreshTimer();
                PlaylistWindowInstance().Open(playlist);
            };
        }
        _previewWindow?.Dismiss();
        _playlistWindow?.Dismiss();
        _uploadPreview?.Dismiss();
        _editPreview?.Dismiss();
        // The dock is shown before the builder opens, because tile picks from the dock feed the
        // builder.
        ShowDockWindow();
        _playlistBuilder.Open(existing, seed);
    }

    /// <summary>Dock-embedded subscription modal — signed-in goes straight
    /// to the paywall; guests route through sign-in first.</summary>
    private static void ShowSubscriptionModalOverDock(string? source)
    {
        // Every open of the modal clears any pending unlock, and callers that need one set it
        // after this call.
        _pendingUnlockLoopId = null;
        // Routes not listed here open nothing.
        switch (DockUnlockRouter.Route(
            AuthManager.Shared.IsSignedIn,
            DORDEDOR.Services.EntitlementManager.Shared.IsPayingSubscriber))
        {
            case DockUnlockRoute.Paywall:
                DockModalWindow.ShowPaywall(source);
                break;
            case DockUnlockRoute.SignInThenPaywall:
                DockSignInWindow.OpenThen(delegate { DockModalWindow.ShowPaywall(source); });
                break;
        }
    }

    /// <summary>
    /// One dock-anchored notice that a blocked control was activated. Wired
    /// from every dock window a gated control can live on.
    /// </summary>
    private void ShowLockedNotice(DockLockedEntry entry)
    {
        _previewWindow?.Dismiss();
        _playlistWindow?.Dismiss();
        _uploadPreview?.Dismiss();
        _editPreview?.Dismiss();
        LockedNoticeInstance().Open(entry);
    }

    private DockLockedNoticeWindow LockedNoticeInstance()
    {
        if (_lockedNotice is not null) return _lockedNotice;
        _lockedNotice = new DockLockedNoticeWindow();
        _lockedNotice.UnlockRequested += delegate (string source)
        {
            ShowSubscriptionModalOverDock(source);
        };
        return _lockedNotice;
    }

    public void ShowSettingsWindow()
    {
        // A single settings window: a second request only brings the existing one to the front.
        if (_settingsWindow is { } existing) { existing.Activate(); return; }
        var settings = new SettingsWindow();
        _settingsWindow = settings;
        settings.Closed += delegate
        {
            // The reference is released on close so that the next request builds a fresh window.
            _settingsWindow = null;
            if (settings.ShowSubscriptionModalOnClose) ShowSubscriptionModalOverDock(null);
        };
        settings.Show();
        settings.Activate();
    }

    public void ShowAboutWindow()
    {
        var window = new AboutWindow();
        window.Show();
        window.Activate();
    }

    // ─── Entitlement enforcement ───

    /// <summary>
    /// Fired after a lapsed entitlement stopped playback the user no
    /// longer has access to.
    /// </summary>
    public static event Action? EntitlementPlaybackStopped;

    private void OnEntitlementPlaybackStopped()
    {
        // May be raised off the UI thread — marshal to the dispatcher.
        Dispatcher.Invoke(() =>
        {
            // The trial end popup already explains what happened.
            if (DORDEDOR.Services.TrialLifecycle.WillAnnounceEnded()) return;
            var entitlement = DORDEDOR.Services.EntitlementManager.Shared;
            // Grace expiry is still access removed — it leads to the
            // paywall rather than a retry.
            bool accessEnded = !entitlement.IsConnectivityProblem
                && entitlement.State != DORDEDOR.Services.EntitlementManager.GraceState.Expired;
            DORDEDOR.Views.NoticeDialog.Show(
                "Wallpaper paused",
                entitlement.PlaybackBlockedMessage(),
                accessEnded ? "Keep full access" : "Reconnect",
                "Not now",
                primary =>
                {
                    if (!primary) return;
                    if (accessEnded) ShowSubscriptionModalOverDock("entitlement_stopped");
                    else entitlement.RefreshAsync();
                });
        });
    }

    /// <summary>
    /// The one sanctioned entry for loop playback. Returns a user-facing
    /// block message, or null when playback proceeds.
    /// </summary>
    public static string? TryPlayLoop(string filePath, Loop loop)
    {
        // The entitlement is checked before the engine is touched, so a blocked loop never starts,
        // not even briefly.
        if (!EntitlementManager.Shared.IsPlaybackAllowed(loop))
            return EntitlementManager.Shared.PlaybackBlockedMessage();
        Engine.Play(filePath, loop.Id);
        return null;
    }

    /// <summary>
    /// Pure sweep decision — kept free of singletons for unit tests.
    /// </summary>
    internal static bool ShouldSweepForEntitlement(bool hasVerifiedEntitlement, bool hasAccess) =>
        hasVerifiedEntitlement && !hasAccess;

    /// <summary>
    /// If playback is in a state the current entitlement no longer permits,
    /// stop it now rather than waiting for the next restart. Only sweeps
    /// once there is a verified entitlement without access.
    /// </summary>
    private void EvaluateEntitlementForPlayback()
    {
        if (!AuthManager.Shared.IsSignedIn) return;
        // Nothing is swept before an entitlement has been verified, so an unknown state at startup
        // never stops playback.
        if (!ShouldSweepForEntitlement(
                EntitlementManager.Shared.Current is not null,
                EntitlementManager.Shared.HasActiveSubscription)) return;

        // Active playlist — shut it down before per-display cleanup runs.
        if (PlaylistEngine.Shared.IsActive)
        {
            // The playlist path reports the stop and returns without the per-display sweep.
            PlaylistEngine.Shared.Deactivate(stopPlayback: true);
            EntitlementPlaybackStopped?.Invoke();
            return;
        }

        bool removedAny = false;
        foreach (var d in DisplayInfo.Enumerate())
        {
            // Frozen displays are skipped and keep their loop.
            if (Engine.IsFrozen(d.DeviceId)) continue;
            var loopId = Engine.GetLoopIdForDisplay(d.DeviceId);
            if (loopId is null) continue;
            // An edit needs an active subscription, whatever loop it was made from.
            if (LoopEditLibrary.IsEngineEditId(loopId))
            {
                if (!EntitlementManager.Shared.HasActiveSubscription)
                {
                    Engine.StopOnDisplay(d.DeviceId, "entitlement_expired");
                    removedAny = true;
                }
                continue;
            }

            var loop = LoopCatalog.Shared.GateLoopById(loopId);
            // Ids with no catalog gate entry, such as imports, are left playing.
            if (loop is null) continue;
            if (!EntitlementManager.Shared.IsPlaybackAllowed(loop))
            {
                Engine.StopOnDisplay(d.DeviceId, "entitlement_expired");
                removedAny = true;
            }
        }

        if (removedAny) EntitlementPlaybackStopped?.Invoke();
    }

    private async Task WaitForIdleThenRestore()
    {
        // Wait for explorer.exe first — the wallpaper's parent window
        // doesn't exist until the desktop shell is ready.
        for (var i = 0; i < 60; i++)
        {
            await Task.Delay(1000);
            try
            {
                var procs = Process.GetProcessesByName("explorer");
                var ready = procs.Length > 0 && procs[0].Responding;
                foreach (var p in procs) p.Dispose();
                if (ready) break;
            }
            catch { }
        }

        // Then wait until CPU calms down — only matters for the first restore.
        PerformanceCounter? cpu = null;
        try
        {
            cpu = new PerformanceCounter("Processor", "% Processor Time", "_Total");
            // The first NextValue of a rate counter returns 0 and only primes it, so it is
            // discarded.
            cpu.NextValue();
            int idleCount = 0;
            for (var i = 0; i < 120; i++)
            {
                await Task.Delay(1000);
                // Five consecutive samples under 25% count as idle, and any busier sample resets
                // the count. The loop gives up after 120 seconds, so the worst case is about 60 +
                // 120 = 180 seconds before the restore.
                if (cpu.NextValue() < 25f) idleCount++;
                else idleCount = 0;
                if (idleCount >= 5) break;
            }
        }
        catch
        {
            // CPU monitoring is best-effort — fall back to a fixed wait.
            await Task.Delay(30000);
        }
        finally
        {
            cpu?.Dispose();
        }

        // RestoreLastLoop touches UI-affine state, so it is run on the dispatcher after the waits
        // finish off-thread.
        Dispatcher.Invoke(RestoreLastLoop);
    }

    // ─── Playback restore ───

    /// <summary>
    /// Restore the last-used playback in priority order:
    /// 1) an interrupted playlist,
    /// 2) a user-imported video (if the id still resolves on disk),
    /// 3) the previously saved catalog loop.
    /// Errors fall back silently — restore is best-effort, not user-facing state.
    /// </summary>
    private async void RestoreLastLoop()
    {
        _didRestoreThisSession = true;

        // An expired grace state gets a bounded chance to refresh before
        // restore decides what may play.
        if (EntitlementManager.Shared.State == EntitlementManager.GraceState.Expired)
        {
            // Waits at most 15 seconds. The restore then continues with whatever state the refresh
            // has reached.
            await Task.WhenAny(
                EntitlementManager.Shared.RefreshAsync(),
                Task.Delay(TimeSpan.FromSeconds(15)));
        }

        try
        {
            if (await PlaylistEngine.Shared.TryResumeAsync()) return;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("[App] playlist resume failed: " + ex.Message);
        }

        if (Preferences.Get("customWallpaperVideoId") is string customVideoId)
        {
            var customVideo = UserVideoLibrary.Shared.Videos.FirstOrDefault(v => v.Id == customVideoId);
            // An import whose file is gone falls through to the catalog loop.
            if (customVideo is { } && File.Exists(customVideo.FilePath))
            {
                 // A null loop id here means the catalog analytics handler finds no loop and skips
                 // this play.
                 Engine.Play(customVideo.FilePath, null);
                return;
            }
        }

        string? loopId = Preferences.Get("lastLoopId");

        // The tag is set just before the restore and cleared in finally, so no later play inherits
        // "auto_restore".
        MarkNextPlaySource("auto_restore");
        try
        {
            await Engine.RestoreAsync(loopId, true);
        }
        catch (Exception ex)
        {
            // Restore is best-effort — surface to console only.
            Console.Error.WriteLine("[App] restore failed: " + ex.Message);
        }
        finally
        {
            ClearNextPlaySource();
        }
    }

    // ─── Crash handling ───

    private void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        LogCrash("DispatcherUnhandled", e.Exception);
        CrashReporter.Capture(e.Exception);
        // Marking the exception handled keeps the process alive after a UI exception.
        e.Handled = true;
    }

    private static void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        LogCrash("UnobservedTask", e.Exception);
        // The aggregate's first inner exception is reported when there is one, and the aggregate
        // itself otherwise.
        CrashReporter.Capture(e.Exception.InnerException ?? e.Exception);
        e.SetObserved();
    }

    private static void OnDomainUnhandledException(object sender, System.UnhandledExceptionEventArgs e)
    {
        // A non-Exception object is neither logged nor reported.
        if (e.ExceptionObject is Exception ex)
        {
            LogCrash("AppDomain", ex);
            CrashReporter.Capture(ex);
        }
        // Intentionally do NOT stop the wallpaper engine here: the desktop
        // wallpaper should survive an app UI crash.
    }

    private static void LogCrash(string source, Exception ex)
    {
        try
        {
            var dir = Path.GetDirectoryName(CrashLogPath);
            if (dir is not null) Directory.CreateDirectory(dir);
            // Each entry is a UTC ISO-8601 timestamp, the source tag and the full exception text,
            // followed by a "---" separator line.
            var line = $"[{DateTime.UtcNow:O}] [{source}] {ex}\n---\n";
            File.AppendAllText(CrashLogPath, line);
        }
        catch { /* logging must never throw */ }
    }
}
