using System.Linq;
using DORDEDOR.Models;
using DORDEDOR.Cache;
using DORDEDOR.Auth;
using DORDEDOR.Engine;
using System;
using System.IO;
using System.Collections.Generic;
using System.Windows.Threading;

namespace DORDEDOR.Services
{
    /// <summary>
    /// Drives a playlist on its cadence. Timer fires → if every driven display
    /// is frozen hold, else advance to the next item (wrap) and play it.
    ///
    /// Active-playlist + position persist in Preferences so a restarted tray
    /// resumes. Playback is gated on an active subscription.
    /// </summary>
    public sealed class PlaylistEngine
    {
        public static readonly PlaylistEngine Shared = new PlaylistEngine();

        private const string ActiveIdKey = "activePlaylistId";
        private const string IndexKey = "activePlaylistIndex";
        private static readonly Random Rng = new();

        /// <summary>True when <paramref name="deviceId"/> is frozen (holding).
        /// Seam so tests can stub the check without the engine.</summary>
        public static Func<string, bool> IsDeviceFrozen { get; set; } =
            deviceId => App.Engine.IsFrozen(deviceId);

        /// <summary>Device ids of every display the playlist drives.
        /// Seam so tests can stub. Production calls DisplayInfo.Enumerate.</summary>
        public static Func<IReadOnlyList<string>> DrivenDeviceIds { get; set; } =
            () => DisplayInfo.Enumerate().Select(d => d.DeviceId).ToList();

        /// <summary>How many displays are currently playing; 0 when nothing is
        /// playing. Seam so tests can stub the gate without the engine.
        /// Production calls through to WallpaperEngine.PlayingDisplayCount.</summary>
        public static Func<int> RenderingDisplayCount { get; set; } =
            () => App.Engine.PlayingDisplayCount;

        /// <summary>What one timer cycle should do, given the cycle's precomputed
        /// facts. Pure: names the decision OnTimerTickAsync acts on.</summary>
        public enum TickDecision
        {
            /// <summary>Every driven display is frozen — keep the current item.</summary>
            Hold,
            /// <summary>Nothing is rendering yet (e.g. right after wake) — park
            /// the missed cycle and take it once a display renders.</summary>
            Defer,
            /// <summary>At least one display is rendering — advance.</summary>
            Rotate,
        }

        public string? ActivePlaylistId { get; private set; }
        public bool IsActive => ActivePlaylistId != null;
        public PlaylistItemRef? NowPlaying { get; private set; }
        public event Action? Changed;

        private DispatcherTimer? _timer;
        private bool _advancing;
        private bool _missedTick;            // a cycle came due while nothing was rendering
        private DispatcherTimer? _catchUpTimer;
        private int _currentIndex = -1;

        private PlaylistEngine()
        {
            ActivePlaylistId = Preferences.Get(ActiveIdKey);
            // A missing or unparsable stored index becomes -1, the same "no position" value used
            // after Deactivate.
            if (!int.TryParse(Preferences.Get(IndexKey), out _currentIndex))
            {
                _currentIndex = -1;
            }
        }

        /// <summary>Restart-resume: if an active playlist was persisted, re-arm the
        /// timer and play the stored position. Call on tray startup once the
        /// session is restored.</summary>
        public async System.Threading.Tasks.Task<bool> TryResumeAsync()
        {
            if (ActivePlaylistId == null)
            {
                return false;
            }
            if (!EntitlementManager.Shared.HasActiveSubscription)
            {
                // The screen is left as is on a lapsed subscription or a missing or empty
                // playlist; only the engine state and persisted keys are cleared.
                Deactivate(stopPlayback: false);
                return false;
            }
            var playlist = PlaylistLibrary.Shared.ById(ActivePlaylistId);
            if (playlist == null || playlist.Items.Count == 0)
            {
                Deactivate(stopPlayback: false);
                return false;
            }
            // The timer is armed before the first play, so the cadence counts from resume, not
            // from when playback actually starts.
            StartTimer(playlist);

            // The stored index may be stale if the playlist shrank since it was saved; out of
            // range, or an item that fails to play, falls back to a normal advance.
            if (_currentIndex >= 0 && _currentIndex < playlist.Items.Count)
            {
                var resumed = await TryPlayItemAsync(playlist.Items[_currentIndex]);
                if (resumed)
                {
                    // Deactivate or ActivateAsync may have run while the play was in flight; the
                    // resume then commits nothing over state it no longer owns.
                    if (!ShouldCommitAdvance(ActivePlaylistId, playlist.Id, _currentIndex, playlist.Items.Count))
                    {
                        return true;
                    }
                    NowPlaying = playlist.Items[_currentIndex];
                    Changed?.Invoke();
                    return true;
                }
            }
            await AdvanceAsync();
            return true;
        }

        /// <summary>Start a playlist: play its first playable item and arm the
        /// timer. Returns false when nothing in it is playable.</summary>
        public async System.Threading.Tasks.Task<bool> ActivateAsync(Playlist playlist)
        {
            if (PlayableIndices(playlist).Count == 0)
            {
                return false;
            }

            // A user-initiated Play acts as a reset: drop a committed safety
            // freeze on every display before committing to the new playlist,
            // so rotation isn't held by a freeze from before this press.
            App.Engine.ClearFreezesForUserPlay(null);

            ActivePlaylistId = playlist.Id;
            // -1 means no position, so the first sequential advance picks the lowest playable
            // index.
            _currentIndex = -1;
            Persist();
            StartTimer(playlist);
            await AdvanceAsync();
            return true;
        }

        /// <summary>Stop the engine. <paramref name="stopPlayback"/> false leaves
        /// the display untouched (e.g. the subscription lapsed — whatever's on
        /// screen keeps playing).</summary>
        public void Deactivate(bool stopPlayback = true)
        {
            _timer?.Stop();
            _timer = null;
            _missedTick = false;
            StopCatchUpWatch();
            ActivePlaylistId = null;
            NowPlaying = null;
            _currentIndex = -1;
            Persist();
            if (stopPlayback)
            {
                App.Engine.Stop();
            }
            Changed?.Invoke();
        }

        /// <summary>Called by a manual play/play-edit/reset path: the user took over,
        /// so the playlist ends rather than silently overwriting their pick at the
        /// next cycle boundary.</summary>
        public void StopForManualOverride()
        {
            if (ActivePlaylistId != null)
            {
                Deactivate(stopPlayback: false);
            }
        }

        /// <summary>Re-read the playlist's frequency from the library and re-arm
        /// the cadence timer if this playlist is the active one — captures a
        /// frequency change made while running. No-op when nothing is active.</summary>
        public void RefreshTimer()
        {
            if (ActivePlaylistId == null)
            {
                return;
            }
            var playlist = PlaylistLibrary.Shared.ById(ActivePlaylistId);
            if (playlist != null)
            {
                StartTimer(playlist);
            }
        }

        private void StartTimer(Playlist playlist)
        {
            // The old timer is stopped before replacing it so only one cadence timer ever fires.
            // Its Tick handler stays attached but is no longer raised.
            _timer?.Stop();
            // Floors the cadence at one minute; a zero or negative frequency still yields a
            // one-minute interval.
            var interval = TimeSpan.FromMinutes(Math.Max(1, playlist.FrequencyMinutes));
            _timer = new DispatcherTimer { Interval = interval };
            _timer.Tick += async (_, _) => await OnTimerTickAsync();
            _timer.Start();
        }

        /// <summary>
        /// Frozen wins over rendering: when all displays are frozen the tick holds even if some
        /// still report playing. Only when not all are frozen does the rendering count split Rotate
        /// (one or more) from Defer (zero or less).
        /// </summary>
        public static TickDecision DecideTick(bool allFrozen, int renderingCount)
        {
            if (!allFrozen)
            {
                return renderingCount > 0 ? TickDecision.Rotate : TickDecision.Defer;
            }
            return TickDecision.Hold;
        }

        private async System.Threading.Tasks.Task OnTimerTickAsync()
        {
            // A playlist deleted mid-run ends the engine (AdvanceAsync
            // deactivates) rather than ticking on forever.
            var activeId = ActivePlaylistId;
            // A null id or a deleted playlist makes AdvanceAsync deactivate and stop playback,
            // which also stops this timer.
            if (activeId == null || PlaylistLibrary.Shared.ById(activeId) == null)
            {
                await AdvanceAsync();
                return;
            }

            var allFrozen = IsFullyFrozen(DrivenDeviceIds(), deviceId => IsDeviceFrozen(deviceId));
            switch (DecideTick(allFrozen, RenderingDisplayCount()))
            {
                case TickDecision.Hold:
                    return;       // every driven display is frozen — keep what's on screen
                case TickDecision.Defer:
                    // waking from sleep, re-enumeration in flight: nothing has a
                    // video yet, so nothing is playing to rotate. Park the missed
                    // cycle instead of abandoning it.
                    _missedTick = true;
                    StartCatchUpWatch();
                    return;
                default:
                    // A real rotation supersedes any parked cycle, so the catch-up watch will stop
                    // itself on its next poll.
                    _missedTick = false;
                    await AdvanceAsync();
                    break;
            }
        }

        /// <summary>Poll at a short fixed cadence for the first moment a display
        /// is rendering and run the missed cycle once. Stopped on Deactivate.</summary>
        private void StartCatchUpWatch()
        {
            // At most one watch runs. Repeated Defer ticks share the same 3-second poller instead
            // of stacking timers.
            if (_catchUpTimer != null)
            {
                return;
            }
            _catchUpTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            _catchUpTimer.Tick += async (_, _) =>
            {
                // The watch stops itself once the missed cycle is consumed or the engine was
                // deactivated, so it never outlives its purpose.
                if (!_missedTick || ActivePlaylistId == null)
                {
                    StopCatchUpWatch();
                    return;
                }
                if (RenderingDisplayCount() <= 0)
                {
                    return;
                }
                StopCatchUpWatch();
                // Cleared before the await so a tick arriving during the advance sees no pending
                // cycle left over.
                _missedTick = false;
                // Anchor the next cadence to RIGHT NOW: the interval kept
                // ticking while nothing rendered, so it could be nearly spent
                // by the time rotation can happen.
                var pl = PlaylistLibrary.Shared.ById(ActivePlaylistId);
                if (pl != null)
                {
                    // Re-arming the timer restarts its interval from now.
                    StartTimer(pl);
                }
                await AdvanceAsync();
            };
            _catchUpTimer.Start();
        }

        private void StopCatchUpWatch()
        {
            _catchUpTimer?.Stop();
            _catchUpTimer = null;
        }

        /// <summary>Move to the next playable item (wrap). Entitlement gated.</summary>
        public async System.Threading.Tasks.Task AdvanceAsync()
        {
            // Reentrancy guard. The timer, the catch-up watch, TryResumeAsync and ActivateAsync
            // can all call in while a play is awaited, and a second call during that time is
            // dropped, not queued.
            if (_advancing)
            {
                return;
            }
            _advancing = true;
            try
            {
                var playlist = ActivePlaylistId == null ? null : PlaylistLibrary.Shared.ById(ActivePlaylistId);
                if (playlist == null)
                {
                    Deactivate(stopPlayback: true);
                    return;
                }
                if (!EntitlementManager.Shared.HasActiveSubscription)
                {
                    Deactivate(stopPlayback: true);
                    return;
                }
                // Checked again here, not only in the tick, because resume, activate and catch-up
                // also call AdvanceAsync directly.
                if (IsFullyFrozen(DrivenDeviceIds(), deviceId => IsDeviceFrozen(deviceId)))
                {
                    return;       // hold, don't rotate the frozen state away
                }

                var playable = PlayableIndices(playlist);
                if (playable.Count == 0)
                {
                    // Everything vanished (rare) — hold rather than over-reset.
                    NowPlaying = null;
                    Changed?.Invoke();
                    return;
                }

                var idx = _currentIndex;
                for (var attempt = 0; attempt < playable.Count; attempt++)
                {
                    // Each attempt starts from the last index tried, not from _currentIndex, so an
                    // unplayable item is skipped rather than retried. The loop makes at most
                    // playable.Count attempts. With shuffle the pick is random each time, so some
                    // items may be tried twice and others never.
                    idx = NextIndex(playable, idx, playlist.Shuffle, Rng.Next);
                    // Guards against an index past the end if the list shrank between building
                    // playable and this pass; the loop stops and falls through to clearing
                    // NowPlaying.
                    if (idx >= playlist.Items.Count)
                    {
                        break;
                    }
                    var item = playlist.Items[idx];
                    if (await TryPlayItemAsync(item))
                    {
                        // Re-checked after the await because Deactivate or ActivateAsync may have
                        // run while the play was in flight. Committing then would overwrite the
                        // new owner's index, NowPlaying and persisted keys.
                        if (!ShouldCommitAdvance(ActivePlaylistId, playlist.Id, idx, playlist.Items.Count))
                        {
                            // The user cancelled mid-advance (Deactivate ran) or
                            // switched to a different playlist while this play
                            // was in flight — discard rather than commit over
                            // state we no longer own.
                            return;
                        }
                        _currentIndex = idx;
                        NowPlaying = item;
                        Persist();
                        Changed?.Invoke();
                        return;
                    }
                    // item unplayable (not cached / not on disk) — try the next one.
                }
                NowPlaying = null;
                Changed?.Invoke();
            }
            finally
            {
                // Cleared in finally so a return or an exception never leaves the engine unable to
                // advance again.
                _advancing = false;
            }
        }

        /// <summary>Pure next-index chooser (wrap-around; never the current when
        /// shuffling with more than one item). Testable without the engine.</summary>
        public static int NextIndex(IReadOnlyList<int> playable, int current, bool shuffle, Func<int, int> rng)
        {
            if (playable.Count == 0)
            {
                throw new ArgumentException("No playable items.", nameof(playable));
            }
            if (playable.Count == 1)
            {
                return playable[0];
            }
            if (shuffle)
            {
                // Excludes current only when it is in playable. With at least two entries at least
                // one candidate always remains, so rng gets a count of 1 or more. Here rng(n) must
                // return a value in 0..n-1, as Random.Next does.
                var candidates = playable.Where(i => i != current).ToList();
                return candidates[rng(candidates.Count)];
            }
            // Sequential mode relies on playable being ascending, as PlayableIndices builds it.
            // Example: playable [0,2,5], current 2 gives 5; current 5 wraps to 0; current -1 gives
            // 0.
            foreach (var i in playable)
            {
                if (i > current)
                {
                    return i;
                }
            }
            // Nothing is after current, so wrap to the first playable index.
            return playable[0];
        }

        /// <summary>True when <paramref name="activePlaylistId"/> is still the
        /// current playlist, and the chosen index is still valid for it.
        /// AdvanceAsync's loop can run through several awaited
        /// TryPlayItemAsync calls, and Deactivate — or arming a different
        /// playlist via ActivateAsync — can run during any one of them.
        /// Checked after the await returns, before committing position and
        /// NowPlaying, so a stale advance discards rather than stomping the
        /// current state.</summary>
        public static bool ShouldCommitAdvance(string? activePlaylistId, string playlistId, int idx, int itemsCount)
            => activePlaylistId == playlistId && idx >= 0 && idx < itemsCount;

        /// <summary>True when every driven display is frozen, which holds
        /// rotation. An empty driven set is never fully frozen, so a
        /// momentarily empty set can't hold rotation forever.</summary>
        public static bool IsFullyFrozen(
            IReadOnlyList<string> drivenDeviceIds,
            Func<string, bool> isFrozen)
            => drivenDeviceIds.Count > 0 && drivenDeviceIds.All(isFrozen);

        private static List<int> PlayableIndices(Playlist playlist)
        {
            var playable = new List<int>();
            for (var i = 0; i < playlist.Items.Count; i++)
            {
                if (IsPlayable(playlist.Items[i]))
                {
                    playable.Add(i);
                }
            }
            return playable;
        }

        /// <summary>Playable: cached or catalogued loops, user videos already on
        /// disk, and known loop edits.</summary>
        private static bool IsPlayable(PlaylistItemRef item) => item.Kind switch
        {
            "loop" => CacheManager.Shared.IsCached(item.Id) || LoopCatalog.Shared.LoopById(item.Id) != null,
            "userVideo" => UserVideoLibrary.Shared.Videos.Any(v => v.Id == item.Id && File.Exists(v.FilePath)),
            "edit" => LoopEditLibrary.Shared.ById(item.Id) != null,
            _ => false,
        };

        /// <summary>Plays one item on every display, downloading or materializing
        /// it first when needed. False when the item can't be played.</summary>
        private static async System.Threading.Tasks.Task<bool> TryPlayItemAsync(PlaylistItemRef item)
        {
            try
            {
                switch (item.Kind)
                {
                    case "loop":
                        {
                            var loop = LoopCatalog.Shared.LoopById(item.Id);
                            if (!CacheManager.Shared.IsCachedAtDisplayResolution(item.Id))
                            {
                                if (loop == null)
                                {
                                    return false;
                                }
                                var variantFileName = loop.VariantForLargestDisplay(DisplayInfo.MaxPixelHeight());
                                await CacheManager.Shared.DownloadAsync(loop.Id, loop.Name, loop.Version, loop.DownloadSourceUrl, variantFileName);
                            }
                            var path = await CacheManager.Shared.DecryptForPlaybackAsync(item.Id);
                            // Passes the loop id as itemId; user videos below pass an empty id,
                            // and edits pass the id from EngineIdFor.
                            await App.Engine.PlayAllTransientDippedAsync(path, itemId: item.Id);
                            App.Engine.SetDecryptedPath(path);
                            CacheManager.Shared.WriteCurrentLoopPath(path);
                            return true;
                        }
                    case "userVideo":
                        {
                            var video = UserVideoLibrary.Shared.Videos.FirstOrDefault(v => v.Id == item.Id);
                            if (video == null || !File.Exists(video.FilePath))
                            {
                                return false;
                            }
                            await App.Engine.PlayAllTransientDippedAsync(video.FilePath, itemId: "");
                            App.Engine.SetDecryptedPath(null);
                            CacheManager.Shared.WriteCurrentLoopPath(video.FilePath);
                            return true;
                        }
                    case "edit":
                        {
                            var edit = LoopEditLibrary.Shared.ById(item.Id);
                            if (edit == null)
                            {
                                return false;
                            }
                            if (!LoopEditLibrary.Shared.IsMaterialized(edit.Id))
                            {
                                await LoopEditLibrary.Shared.MaterializeAsync(edit, null);
                            }
                            var path = await LoopEditLibrary.Shared.DecryptForPlaybackAsync(edit.Id);
                            await App.Engine.PlayAllTransientDippedAsync(path, itemId: LoopEditLibrary.EngineIdFor(edit.Id));
                            App.Engine.SetDecryptedPath(path);
                            CacheManager.Shared.WriteCurrentLoopPath(path);
                            return true;
                        }
                    default:
                        return false;
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"[PlaylistEngine] play '{item.Kind}:{item.Id}' failed: {ex.Message}");
                return false;
            }
        }

        private void Persist()
        {
            if (ActivePlaylistId == null)
            {
                Preferences.Remove(ActiveIdKey);
            }
            else
            {
                Preferences.Set(ActiveIdKey, ActivePlaylistId);
            }
            // The index is written even when inactive, so a deactivated engine persists -1.
            Preferences.Set(IndexKey, _currentIndex.ToString());
        }
    }
}
