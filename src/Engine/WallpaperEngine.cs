using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Interop;
using System.Windows.Threading;
using DORDEDOR.Auth;
using DORDEDOR.Cache;
using DORDEDOR.Models;
using DORDEDOR.Services;
using Microsoft.Win32;

namespace DORDEDOR.Engine;

/// <summary>
/// Plays, stops, freezes, pauses and restores the wallpaper of each display, one
/// <see cref="WallpaperWindow"/> per display. Every member is called on the UI thread; the
/// constructor has no side effects.
/// </summary>
public sealed class WallpaperEngine
{
    private static readonly string StillDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DORDEDOR", "stills");

    // Keyed by DeviceId, case-insensitively, as the freeze rules and the occlusion monitor key them.
    private readonly Dictionary<string, WindowState> _table = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, WallpaperWindow> _windows = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, FreezeRecord> _frozen = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _decrypted = new(StringComparer.OrdinalIgnoreCase);
    // The cache's references per decrypted temp: displays that share a temp share its references.
    private readonly Dictionary<string, int> _decryptedRefs = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _occluded = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, double?> _lastPos = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _stallReported = new(StringComparer.OrdinalIgnoreCase);
    private readonly StallDetector _stalls = new();
    private string? _playlistItemId;
    private bool _systemPause;
    private bool _onBattery;
    // The manual freezes saved at the last quit were taken back, or dropped by a user's play.
    private bool _savedFreezesTaken;
    private bool _checkingStalls;
    private DispatcherTimer? _watchdog;
    private HwndSource? _explorerWatch;

    /// <summary>(deviceId, loopId) for each display a play path started, raised after the table
    /// holds every target. loopId is "" for a file with no id (an import).</summary>
    public event Action<string, string>? LoopStartedOnDisplay;
    /// <summary>(deviceId, loopId, reason) for each display that stops.</summary>
    public event Action<string, string?, string>? LoopStoppedOnDisplay;
    /// <summary>The display layout changed (windows already follow it).</summary>
    public event Action? DisplaysChanged;
    /// <summary>A display froze or unfroze.</summary>
    public event Action? FreezeStateChanged;
    /// <summary>Players started, stopped or were swapped.</summary>
    public event Action? PlaybackStateChanged;

    /// <summary>The licence check: true refuses a loop id at restore and at unfreeze replay.</summary>
    public Func<string, bool>? ShouldSkipPaidLoop { get; set; }

    /// <summary>True while any display runs a player (occlusion-paused ones included).</summary>
    public bool IsPlaying => PlayingDisplayCount > 0;

    /// <summary>Displays running a player; frozen ones don't.</summary>
    public int PlayingDisplayCount => _windows.Values.Count(w => w.Player is not null);

    /// <summary>The live mpv processes, for the tray's performance panel.</summary>
    public IReadOnlyList<Process> MpvProcesses() => _windows.Values.Select(w => w.Player).OfType<Process>().ToList();

    /// <summary>True while the display shows a still frame instead of its player.</summary>
    public bool IsFrozen(string deviceId) => _frozen.ContainsKey(deviceId);

    /// <summary>True while a covering window holds the display paused.</summary>
    public bool IsOcclusionPaused(string deviceId) => _occluded.Contains(deviceId);

    /// <summary>The loop (or engine) id the display shows, frozen or not; null for none or a file with no id.</summary>
    public string? GetLoopIdForDisplay(string deviceId)
        => _table.TryGetValue(deviceId, out var shown) && shown.LoopId.Length > 0 ? shown.LoopId : null;

    /// <summary>The file the display shows, frozen or not.</summary>
    public string? GetFilePathForDisplay(string deviceId)
        => _table.TryGetValue(deviceId, out var shown) ? shown.FilePath : null;

    // ── Play paths ───────────────────────────────────────

    /// <summary>Plays the file on every display; a null loop id marks a file with no id (an import).</summary>
    public void Play(string filePath, string? loopId)
    {
        _playlistItemId = null;
        Apply(DisplayInfo.Enumerate(), filePath, loopId, restart: false);
    }

    /// <summary>Plays the file on every display under an engine id (an edit's).</summary>
    public void PlayAll(string filePath, string engineId) => Play(filePath, engineId);

    /// <summary>Plays on one display, restarting it even when it already shows this loop (a new file).</summary>
    public void PlayOnDisplay(string deviceId, string filePath, string loopId)
    {
        _playlistItemId = null;
        Apply(DisplayInfo.Enumerate().Where(d => SameId(d.DeviceId, deviceId)).ToList(), filePath, loopId, restart: true);
    }

    /// <summary>A playlist item on every display. Frozen displays take it when they unfreeze.</summary>
    public Task PlayAllTransientDippedAsync(string filePath, string itemId)
    {
        _playlistItemId = itemId;
        Apply(DisplayInfo.Enumerate(), filePath, itemId, restart: false);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Restores the last session: per display its assignment, else <paramref name="lastLoopId"/>,
    /// each id first through <see cref="ShouldSkipPaidLoop"/>. With <paramref name="restoreFreezes"/>
    /// the persisted manual freezes come back as their still frames. <paramref name="onlyDisplays"/>
    /// restores just those displays (ones that appeared), leaving the others as they are.
    /// </summary>
    public async Task RestoreAsync(string? lastLoopId, bool restoreFreezes, IReadOnlyList<string>? onlyDisplays = null)
    {
        if (WallpaperWindow.ResolveVerifiedMpv() is null) return;
        var displays = DisplayInfo.Enumerate();
        var picks = WallpaperRestoreRules.Restore(
            onlyDisplays ?? displays.Select(d => d.DeviceId), DisplayAssignments.Shared.All, lastLoopId, ShouldSkipPaidLoop);
        var manual = restoreFreezes ? TakeSavedFreezes() : new HashSet<string>();
        var ready = new List<(string DeviceId, WindowState Shown)>();
        foreach (var (deviceId, loopId) in picks)
        {
            try { ready.Add((deviceId, new WindowState(loopId, await CacheManager.Shared.DecryptForPlaybackAsync(loopId)))); }
            catch (Exception ex) { Console.Error.WriteLine($"[WallpaperEngine] restore of {loopId} failed: {ex.Message}"); }
        }
        if (onlyDisplays is null) _playlistItemId = null;
        foreach (var (deviceId, shown) in ready)
        {
            _table[deviceId] = shown;
            FreezeIfSaved(manual, deviceId, shown.LoopId);
        }
        foreach (var (deviceId, shown) in ready)
        {
            Show(deviceId, displays);
            SetDecryptedPathForDisplay(deviceId, shown.FilePath);
        }
        FreezeStateChanged?.Invoke();
        PlaybackStateChanged?.Invoke();
        foreach (var (deviceId, shown) in ready)
        {
            LoopStartedOnDisplay?.Invoke(deviceId, shown.LoopId);
            // Play time for a display restored frozen starts held.
            if (_frozen.ContainsKey(deviceId)) AnalyticsService.NotePlaytimeFreeze(deviceId, true);
        }
        // A machine on battery at restore freezes as a switch to battery would.
        if (_onBattery) foreach (var (deviceId, _) in ready) await FreezeDisplayAsync(deviceId, FreezeSource.Battery);
    }

    /// <summary>
    /// Records <paramref name="path"/> as every display's decrypted temp (null: none). The displays
    /// share its one reference, handed back to the cache once none of them plays it.
    /// </summary>
    public void SetDecryptedPath(string? path)
    {
        foreach (var deviceId in _table.Keys.ToList())
        {
            ReleaseDecrypted(deviceId);
            if (path is not null) _decrypted[deviceId] = path;
        }
        if (path is not null && _table.Count > 0) HoldDecrypted(path);
    }

    /// <summary>Records one display's decrypted temp (one reference, handed back later).</summary>
    public void SetDecryptedPathForDisplay(string deviceId, string path)
    {
        ReleaseDecrypted(deviceId);
        _decrypted[deviceId] = path;
        HoldDecrypted(path);
    }

    // ── Stop ─────────────────────────────────────────────

    /// <summary>Stops every display. The persisted manual freezes and their stills are kept for the next launch (until a play).</summary>
    public void Stop()
    {
        _playlistItemId = null;
        var wasFrozen = _frozen.Count > 0;
        _frozen.Clear();
        foreach (var deviceId in _table.Keys.ToList()) StopOnDisplay(deviceId, "stopped");
        if (wasFrozen) FreezeStateChanged?.Invoke();
    }

    /// <summary>Stops one display; a freeze on it ends with it.</summary>
    public void StopOnDisplay(string deviceId, string reason)
    {
        if (!_table.Remove(deviceId, out var shown)) return;
        if (_windows.Remove(deviceId, out var window)) window.Dispose();
        ReleaseDecrypted(deviceId);
        if (Release(new[] { deviceId }, reason).Count > 0) FreezeStateChanged?.Invoke();
        PlaybackStateChanged?.Invoke();
        LoopStoppedOnDisplay?.Invoke(deviceId, shown.LoopId.Length > 0 ? shown.LoopId : null, reason);
    }

    // ── Freeze ───────────────────────────────────────────

    /// <summary>Freezes every display showing a wallpaper (a higher-ranked source takes over a lower one).</summary>
    public async Task FreezeAllAsync(FreezeSource source)
    {
        foreach (var deviceId in _table.Keys.ToList()) await FreezeOneAsync(deviceId, source);
        FreezeStateChanged?.Invoke();
        PlaybackStateChanged?.Invoke();
    }

    /// <summary>Freezes one display showing a wallpaper (a higher-ranked source takes over a lower one).</summary>
    public async Task FreezeDisplayAsync(string deviceId, FreezeSource source)
    {
        await FreezeOneAsync(deviceId, source);
        FreezeStateChanged?.Invoke();
        PlaybackStateChanged?.Invoke();
    }

    /// <summary>Unfreezes every display, whatever froze it. <paramref name="fromTray"/> names the trigger in analytics.</summary>
    public Task UnfreezeAllAsync(bool fromTray = false)
        => UnfreezeAsync(FreezeReleaseRules.DevicesToRelease(_frozen, null), fromTray ? "tray" : "dock");

    /// <summary>Unfreezes one display, whatever froze it.</summary>
    public Task UnfreezeDisplayAsync(string deviceId) => UnfreezeAsync(new[] { deviceId }, "dock");

    /// <summary>Ends the full-cost measurement's freezes only.</summary>
    public Task ReleaseMeasurementFrozenAsync()
        => UnfreezeAsync(FreezeReleaseRules.DevicesToRelease(_frozen, FreezeSource.Measurement), "measurement");

    /// <summary>
    /// A user's play is about to land: drop the freezes on that display (null: every display)
    /// without replaying, since the play that follows starts it.
    /// </summary>
    public void ClearFreezesForUserPlay(Optional<string>? deviceId)
    {
        _savedFreezesTaken = true;
        var ids = deviceId is { } one ? new List<string> { one.Value } : _frozen.Keys.ToList();
        if (Release(ids, "user_play").Count > 0) FreezeStateChanged?.Invoke();
    }

    // ── Pauses ───────────────────────────────────────────

    /// <summary>Pauses or resumes a display that a window covers (OcclusionMonitor drives it).</summary>
    public void SetOcclusionPaused(string deviceId, bool paused)
    {
        if (paused ? !_occluded.Add(deviceId) : !_occluded.Remove(deviceId)) return;
        if (_windows.TryGetValue(deviceId, out var window)) window.SetPaused(Held(deviceId));
        var showing = _table.Keys.Where(id => !_frozen.ContainsKey(id)).ToList();
        AnalyticsService.NotePlaytimePause("occlusion", showing.Count > 0 && showing.All(_occluded.Contains));
    }

    /// <summary>A system-wide hold (a running screen recorder): every display pauses while it is on.</summary>
    public void SetSystemPause(bool active)
    {
        if (_systemPause == active) return;
        _systemPause = active;
        foreach (var (deviceId, window) in _windows) window.SetPaused(Held(deviceId));
    }

    /// <summary>
    /// Hooks the system once at startup: Explorer restarts (TaskbarCreated) rebuild every window in
    /// the new WorkerW; display changes move the windows and raise <see cref="DisplaysChanged"/>;
    /// power line changes freeze on battery and release those freezes on AC.
    /// </summary>
    public void InitializeExplorerRestartWatch()
    {
        if (_explorerWatch is not null) return;
        var taskbarCreated = RegisterWindowMessage("TaskbarCreated");
        // A hidden top-level window: broadcasts never reach message-only windows.
        _explorerWatch = new HwndSource(new HwndSourceParameters("DORDEDOR.ExplorerWatch") { WindowStyle = 0 });
        _explorerWatch.AddHook((nint hwnd, int msg, nint wParam, nint lParam, ref bool handled) =>
        {
            if ((uint)msg == taskbarCreated) RebuildWindows();
            return 0;
        });
        _onBattery = OnBattery();
        // Subscribed on the UI thread, so SystemEvents raises these there.
        SystemEvents.DisplaySettingsChanged += (_, _) => OnDisplaySettingsChanged();
        SystemEvents.PowerModeChanged += (_, e) =>
        {
            if (e.Mode == PowerModes.StatusChange) OnPowerLineChanged();
        };
    }

    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern uint RegisterWindowMessage(string message);

    // ── Internals ────────────────────────────────────────

    private void Apply(IReadOnlyList<DisplayDescriptor> displays, string filePath, string? loopId, bool restart)
    {
        if (WallpaperWindow.ResolveVerifiedMpv() is null) return;
        var shown = new WindowState(loopId ?? "", filePath);
        // The session's first play with no user play before it (an import or a playlist restored at
        // launch) takes back the saved manual freezes, as RestoreAsync does.
        var restoring = !_savedFreezesTaken;
        var manual = restoring ? TakeSavedFreezes() : new HashSet<string>();
        var restored = displays.Select(d => d.DeviceId).Where(id => FreezeIfSaved(manual, id, shown.LoopId)).ToList();
        // Stop() leaves the saved manual freezes for the next launch; a play after it means the
        // session goes on, so the saved set follows this session's freezes again.
        PersistManualFreezes();
        var live = displays.Where(d => !_frozen.ContainsKey(d.DeviceId)).Select(d => d.DeviceId).ToList();
        var current = restart
            ? new Dictionary<string, WindowState>()
            : live.Where(id => _table.ContainsKey(id) && _windows.TryGetValue(id, out var w) && w.Player is not null)
                  .ToDictionary(id => id, id => _table[id]);
        // Teardown only ever names targets here, and those are respawned: a respawn replaces the player.
        var plan = DisplayReconciler.Reconcile(current, live, loopId, filePath);
        // Frozen displays keep their still and take the new content when they unfreeze; reused
        // ones keep the entry that describes their player.
        foreach (var d in displays.Where(d => !plan.Reuse.Contains(d.DeviceId))) _table[d.DeviceId] = shown;
        foreach (var deviceId in plan.Spawn)
        {
            Show(deviceId, displays);
            ReleaseDecrypted(deviceId);
        }
        foreach (var deviceId in restored) Show(deviceId, displays);
        if (restored.Count > 0) FreezeStateChanged?.Invoke();
        PlaybackStateChanged?.Invoke();
        foreach (var deviceId in plan.Spawn.Concat(restored)) LoopStartedOnDisplay?.Invoke(deviceId, shown.LoopId);
        foreach (var deviceId in restored) AnalyticsService.NotePlaytimeFreeze(deviceId, true);
        if (restoring && _onBattery) _ = FreezeAllAsync(FreezeSource.Battery);
    }

    private HashSet<string> TakeSavedFreezes()
    {
        _savedFreezesTaken = true;
        return FreezeStatePersistence.FromJson(Preferences.Get(FreezeStatePersistence.ManualFreezesKey));
    }

    /// <summary>Freezes the display to its saved still when its manual freeze was saved and the still is kept.</summary>
    private bool FreezeIfSaved(HashSet<string> manual, string deviceId, string loopId)
    {
        var still = StillPathFor(deviceId);
        if (!manual.Contains(deviceId) || !File.Exists(still)) return false;
        _frozen[deviceId] = new FreezeRecord(FreezeSource.Manual, still, loopId, Environment.TickCount64);
        return true;
    }

    /// <summary>Puts the display's state on its window (made and attached first when missing): the still when frozen, else the player.</summary>
    private void Show(string deviceId, IReadOnlyList<DisplayDescriptor> displays)
    {
        if (!_windows.TryGetValue(deviceId, out var window))
        {
            if (displays.FirstOrDefault(d => SameId(d.DeviceId, deviceId)) is not { } display) return;
            window = new WallpaperWindow(display.Bounds);
            window.Attach();
            _windows[deviceId] = window;
        }
        if (_frozen.TryGetValue(deviceId, out var record)) window.ShowStill(record.StillPath);
        else if (_table.TryGetValue(deviceId, out var shown) && window.Play(shown.FilePath, Held(deviceId))) EnsureWatchdog();
        _lastPos.Remove(deviceId);
    }

    private async Task FreezeOneAsync(string deviceId, FreezeSource source)
    {
        try
        {
            if (!_table.TryGetValue(deviceId, out var shown) || !_windows.TryGetValue(deviceId, out var window)) return;
            if (_frozen.TryGetValue(deviceId, out var held))
            {
                if (!FreezeReleaseRules.ShouldPromote(held, source)) return;
                _frozen[deviceId] = held with { Source = source };
            }
            else
            {
                var record = new FreezeRecord(source, StillPathFor(deviceId), shown.LoopId, Environment.TickCount64);
                // Claimed before the capture, so a second freeze meanwhile promotes rather than captures again.
                _frozen[deviceId] = record;
                Directory.CreateDirectory(StillDir);
                await window.CaptureAsync(record.StillPath);
                // Unfrozen or stopped during the capture: the display is no longer this freeze's.
                if (!_frozen.ContainsKey(deviceId) || !_windows.TryGetValue(deviceId, out var now) || now != window) return;
                window.ShowStill(record.StillPath);
                AnalyticsService.NotePlaytimeFreeze(deviceId, true);
            }
            if (source == FreezeSource.Manual) PersistManualFreezes();
            AnalyticsService.DisplayFrozen(source.ToString().ToLowerInvariant(), NameOf(deviceId), shown.LoopId, null);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"[WallpaperEngine] freeze failed: {ex.Message}");
        }
    }

    private async Task UnfreezeAsync(IReadOnlyList<string> deviceIds, string trigger)
    {
        var frozenOn = _frozen.ToDictionary(kv => kv.Key, kv => kv.Value.LoopId, StringComparer.OrdinalIgnoreCase);
        foreach (var deviceId in Release(deviceIds, trigger)) await ReplayAsync(deviceId, frozenOn[deviceId]);
        FreezeStateChanged?.Invoke();
        PlaybackStateChanged?.Invoke();
    }

    /// <summary>Ends the freezes on these displays (no replay) and returns the ones that were frozen.</summary>
    private List<string> Release(IEnumerable<string> deviceIds, string trigger)
    {
        var released = new List<string>();
        foreach (var deviceId in deviceIds)
        {
            if (!_frozen.Remove(deviceId, out var record)) continue;
            released.Add(deviceId);
            AnalyticsService.DisplayUnfrozen(trigger, Environment.TickCount64 - record.FrozenAtMs, NameOf(deviceId));
            AnalyticsService.NotePlaytimeFreeze(deviceId, false);
            try { File.Delete(record.StillPath); }
            catch (Exception ex) { Console.Error.WriteLine($"[WallpaperEngine] still not deleted: {ex.Message}"); }
        }
        if (released.Count > 0) PersistManualFreezes();
        return released;
    }

    /// <summary>
    /// Starts an unfrozen display again with what the resolver picks, unless the licence check refuses it.
    /// Content that landed while it was frozen (a playlist's next item) is reported as started now.
    /// </summary>
    private async Task ReplayAsync(string deviceId, string frozenLoopId)
    {
        try
        {
            if (!_table.TryGetValue(deviceId, out var shown)) return;
            var choice = UnfreezeReplayResolver.Resolve(_playlistItemId is not null, _playlistItemId,
                LoopEditLibrary.IsEngineEditId(shown.LoopId) ? shown.LoopId : null, shown.LoopId);
            var replayId = WallpaperRestoreRules.ReplayId(choice, ShouldSkipPaidLoop);
            if (replayId is null)
            {
                StopOnDisplay(deviceId, "entitlement_expired");
                return;
            }
            // A temp handed back meanwhile is decrypted again from the cache.
            if (!File.Exists(shown.FilePath) && replayId.Length > 0)
            {
                var path = await CacheManager.Shared.DecryptForPlaybackAsync(replayId);
                if (!_table.ContainsKey(deviceId) || _frozen.ContainsKey(deviceId))
                {
                    CacheManager.Shared.CleanupDecryptedFile(path);
                    return;
                }
                _table[deviceId] = shown with { FilePath = path };
                SetDecryptedPathForDisplay(deviceId, path);
            }
            Show(deviceId, DisplayInfo.Enumerate());
            if (shown.LoopId != frozenLoopId) LoopStartedOnDisplay?.Invoke(deviceId, shown.LoopId);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"[WallpaperEngine] unfreeze replay failed: {ex.Message}");
        }
    }

    /// <summary>True when a hold keeps the display's player paused (FreezeResumeRules; the engine has no user pause).</summary>
    private bool Held(string deviceId)
        => !FreezeResumeRules.ShouldResumeOnUnfreeze(_occluded.Contains(deviceId), _systemPause, isPaused: false);

    private void HoldDecrypted(string path) => _decryptedRefs[path] = _decryptedRefs.GetValueOrDefault(path) + 1;

    /// <summary>Drops the display's temp; its references go back to the cache once no display plays it.</summary>
    private void ReleaseDecrypted(string deviceId)
    {
        if (!_decrypted.Remove(deviceId, out var path) || _decrypted.ContainsValue(path)) return;
        _decryptedRefs.Remove(path, out var refs);
        for (var i = 0; i < refs; i++) CacheManager.Shared.CleanupDecryptedFile(path);
    }

    private void PersistManualFreezes()
    {
        try
        {
            Preferences.Set(FreezeStatePersistence.ManualFreezesKey,
                FreezeStatePersistence.ToJson(FreezeReleaseRules.ManualDeviceIds(_frozen)));
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"[WallpaperEngine] manual freezes not saved: {ex.Message}");
        }
    }

    private void RebuildWindows()
    {
        // Explorer's restart took the old WorkerW and the windows inside it.
        foreach (var deviceId in _windows.Keys.ToList())
        {
            _windows.Remove(deviceId, out var window);
            window!.Dispose();
        }
        var displays = DisplayInfo.Enumerate();
        foreach (var deviceId in _table.Keys.ToList()) Show(deviceId, displays);
        PlaybackStateChanged?.Invoke();
    }

    private void OnDisplaySettingsChanged()
    {
        var displays = DisplayInfo.Enumerate();
        foreach (var deviceId in _table.Keys.ToList())
        {
            if (displays.FirstOrDefault(d => SameId(d.DeviceId, deviceId)) is not { } display)
                StopOnDisplay(deviceId, "display_removed");
            else if (_windows.TryGetValue(deviceId, out var window))
                window.Place(display.Bounds);
        }
        // A display new to the table (connected, or back after sleep) gets what a restore puts there.
        var added = displays.Select(d => d.DeviceId).Where(id => !_table.ContainsKey(id)).ToList();
        if (added.Count > 0) _ = RestoreAsync(Preferences.Get("lastLoopId"), false, added);
        DisplaysChanged?.Invoke();
    }

    private void OnPowerLineChanged()
    {
        var onBattery = OnBattery();
        if (onBattery == _onBattery) return;
        _onBattery = onBattery;
        _ = onBattery
            ? FreezeAllAsync(FreezeSource.Battery)
            : UnfreezeAsync(FreezeReleaseRules.DevicesToRelease(_frozen, FreezeSource.Battery), "battery");
    }

    private static bool OnBattery()
        => System.Windows.Forms.SystemInformation.PowerStatus.PowerLineStatus == System.Windows.Forms.PowerLineStatus.Offline;

    private void EnsureWatchdog()
    {
        if (_watchdog is not null) return;
        _watchdog = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        _watchdog.Tick += async (_, _) => await CheckStallsAsync();
        _watchdog.Start();
    }

    /// <summary>Two time-pos samples a tick apart that match mean a stalled player; StallDetector's budget decides a restart.</summary>
    private async Task CheckStallsAsync()
    {
        if (_checkingStalls) return;
        _checkingStalls = true;
        try
        {
            foreach (var (deviceId, window) in _windows.ToList())
            {
                // A paused player stands still on purpose.
                if (window.Player is null || Held(deviceId)) { _lastPos.Remove(deviceId); continue; }
                var pos = await window.TimePosAsync();
                _lastPos.TryGetValue(deviceId, out var previous);
                _lastPos[deviceId] = pos;
                var verdict = _stalls.Evaluate(deviceId, previous, pos, Environment.TickCount64);
                if (!verdict.IsStall) { _stallReported.Remove(deviceId); continue; }
                var loopId = GetLoopIdForDisplay(deviceId) ?? "";
                if (verdict.AllowRestart && _windows.TryGetValue(deviceId, out var now) && now == window && !_frozen.ContainsKey(deviceId))
                {
                    Show(deviceId, DisplayInfo.Enumerate());
                    AnalyticsService.PlaybackStall(loopId, deviceId, autoRecovered: true);
                }
                // Out of budget: reported once per stall, not every tick.
                else if (!verdict.AllowRestart && _stallReported.Add(deviceId))
                    AnalyticsService.PlaybackStall(loopId, deviceId, autoRecovered: false);
            }
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"[WallpaperEngine] stall check failed: {ex.Message}");
        }
        finally
        {
            _checkingStalls = false;
        }
    }

    private static string? NameOf(string deviceId)
        => DisplayInfo.Enumerate().FirstOrDefault(d => SameId(d.DeviceId, deviceId))?.FriendlyName;

    private static bool SameId(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    private static string StillPathFor(string deviceId)
        => Path.Combine(StillDir,
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(deviceId.ToUpperInvariant())))[..16] + ".jpg");
}
