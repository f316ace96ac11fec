/*
 * Sends app telemetry events as JSON posts to the collect endpoint, each on a background task
 * whose failures are swallowed. Public event methods build a parameter dictionary, either directly
 * or by reflecting over an anonymous object in Send, and hand it to SendWithParams. SendWithParams
 * adds the platform, user properties derived from entitlement state and app version, a persisted
 * per-install id, and the uid when signed in. Loop playback uses two shared structures: a
 * lock-guarded per-display session map that pairs played and stopped events, and a PlaytimeTracker
 * whose returned flushes become heartbeat events. Those flushes come from pause, freeze, play and
 * stop calls and from a one-minute timer started on the first tracked play; on quit they are
 * stored in preferences for SendPendingPlaytimeFromLastRun on the next launch.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace DORDEDOR.Services
{
    public static class AnalyticsService
    {
        private const string FirebaseAppId = "FIREBASE_APP_ID_PLACEHOLDER";
        private const string ApiSecret = "API_SECRET_PLACEHOLDER";
        /// <summary>
        /// Resolved once, when the type is first used; SendWithParams appends the app id and secret
        /// query string to it on every send.
        /// </summary>
        private static readonly string Endpoint = BackendUrl.Resolve("https://www.google-analytics.com/mp/collect");

        /// <summary>
        /// One client is shared by every send; callers never await the posts it makes.
        /// </summary>
        private static readonly HttpClient Http = new();

        /// <summary>
        /// Keyed by display id and read or written only under _sessionGate; it holds what
        /// LoopPlayedOnDisplay started, so LoopStoppedOnDisplay can report that loop's title and
        /// duration.
        /// </summary>
        private static readonly Dictionary<string, PlaySession> _sessions = new();
        private static readonly object _sessionGate = new();

        // Feeds the loop-playback heartbeat.
        private static readonly PlaytimeTracker _playtime = new();

        // Lazily-started once-a-minute tick that turns tracked play into `dordedor_loop_heartbeat` events.
        private static System.Threading.Timer? _playtimeTimer;
        private static readonly object _playtimeTimerGate = new();

        private const string PlaytimePendingKey = "playtimePendingFlushes";
        private const string FirstOpenKey = "first_open_sent";
        public const string TrialExpirySource = "trial_expiry";

        public const string DockPlanBadgeSource = "dock_plan_badge";

        /// <summary>
        /// The unlocked null check skips the lock once the timer exists, and the ??= inside the
        /// lock stops two concurrent first plays from creating two timers. The first tick comes one
        /// minute after creation, then one every minute, each sending whatever windows the tracker
        /// closes.
        /// </summary>
        private static void EnsurePlaytimeTimerRunning()
        {
            if (_playtimeTimer is not null) return;
            lock (_playtimeTimerGate)
                _playtimeTimer ??= new System.Threading.Timer(
                    _ => FlushPlaytime(_playtime.Tick(DateTimeOffset.UtcNow)),
                    null,
                    TimeSpan.FromMinutes(1),
                    TimeSpan.FromMinutes(1));
        }

        /// <summary>
        /// Each flush becomes one heartbeat event and one play-seconds record, and an empty list
        /// sends nothing.
        /// </summary>
        private static void FlushPlaytime(IReadOnlyList<PlaytimeFlush> flushes)
        {
            foreach (var f in flushes)
                LoopHeartbeat(f.LoopId, f.LoopTitle, f.IsFree, f.Displays, f.PlaySeconds);
        }

        /// <summary>Gates playback tracking on a global reason and emits the heartbeats the tracker
        /// closes as a result.</summary>
        public static void NotePlaytimePause(string reason, bool active) =>
            FlushPlaytime(_playtime.SetGlobalPause(reason, active, DateTimeOffset.UtcNow));

        /// <summary>Per-display freeze / unfreeze.</summary>
        public static void NotePlaytimeFreeze(string displayId, bool frozen) =>
            FlushPlaytime(_playtime.DisplayFrozenChanged(displayId, frozen, DateTimeOffset.UtcNow));

        /// <summary>On exit: closes every active window as reason "quit" and persists the resulting
        /// flushes so the next launch can send them.</summary>
        public static void NotePlaytimeQuit()
        {
            try
            {
                // Pausing with reason "quit" closes the open windows, and this is the only place
                // where the resulting flushes are stored rather than sent.
                var flushes = _playtime.SetGlobalPause("quit", true, DateTimeOffset.UtcNow);
                // When nothing was open, the stored pending list is left as it is.
                if (flushes.Count == 0) return;
                // New flushes are appended to any list still stored, so windows not yet sent by an
                // earlier launch are kept. If the stored text fails to deserialize, the catch
                // below drops this run's flushes as well.
                var pending = LoadPendingPlaytime();
                pending.AddRange(flushes);
                DORDEDOR.Auth.Preferences.Set(PlaytimePendingKey, JsonSerializer.Serialize(pending));
            }
            catch { /* best-effort, fire-and-forget */ }
        }

        /// <summary>Launch path: emit a previous run's quit-persisted windows, clearing the key first.</summary>
        public static void SendPendingPlaytimeFromLastRun()
        {
            try
            {
                var pending = LoadPendingPlaytime();
                // The key is cleared before sending, so a failure while sending cannot make the
                // same windows go out again on a later launch.
                DORDEDOR.Auth.Preferences.Remove(PlaytimePendingKey);
                if (pending.Count > 0) FlushPlaytime(pending);
            }
            catch { /* best-effort, fire-and-forget */ }
        }

        private static List<PlaytimeFlush> LoadPendingPlaytime()
        {
            // A missing or empty value gives an empty list, and stored JSON "null" deserializes to
            // null, which also becomes an empty list.
            var raw = DORDEDOR.Auth.Preferences.Get(PlaytimePendingKey);
            if (string.IsNullOrEmpty(raw)) return new();
            return JsonSerializer.Deserialize<List<PlaytimeFlush>>(raw) ?? new();
        }

        private static void LoopHeartbeat(string loopId, string loopTitle, bool isFree, int displays, int playSeconds)
        {
            // is_free goes out as the string "true" or "false", matching the loop played and
            // stopped events.
            SendWithParams("dordedor_loop_heartbeat", new Dictionary<string, object>
            {
                ["loop_id"] = loopId, ["loop_title"] = loopTitle,
                ["is_free"] = isFree ? "true" : "false",
                ["displays"] = displays, ["play_seconds"] = playSeconds,
            });
            // Passes the same seconds to PlaytimeFirestoreSync that LoopStoppedOnDisplay passes
            // for a stopped display.
            PlaytimeFirestoreSync.RecordPlaySeconds(playSeconds);
        }

        private static readonly object _instanceIdGate = new();

        private static string AppInstanceId
        {
            get
            {
                // The id is generated once and persisted, so it stays the same across launches
                // until preferences are cleared. The lock keeps concurrent first sends to one id.
                lock (_instanceIdGate)
                {
                    if (DORDEDOR.Auth.Preferences.Get("ga_app_instance_id") is { } v) return v;
                    v = Guid.NewGuid().ToString("N");
                    DORDEDOR.Auth.Preferences.Set("ga_app_instance_id", v);
                    return v;
                }
            }
        }

        public static void AppLaunched()               => Send("dordedor_app_launched");

        internal static bool ClaimFirstOpen(Func<string, string?> get, Action<string, string> set)
        {
            // Any stored value, even "0", counts as already claimed. On a first launch get returns
            // null, the key is set to "1" and the result is true; every later call returns false.
            if (get(FirstOpenKey) != null) return false;
            set(FirstOpenKey, "1");
            return true;
        }

        public static void FirstOpenIfNeeded()
        {
            if (!ClaimFirstOpen(DORDEDOR.Auth.Preferences.Get, DORDEDOR.Auth.Preferences.Set)) return;
            // The version is read on the calling thread, while the event itself is posted in the
            // background.
            var version = CloudFunctions.AppVersionInfo().version;
            SendWithParams("dordedor_first_open", new Dictionary<string, object> { ["app_version"] = version });
        }

        /// <summary>
        /// Resolutions are joined with commas, so ["1920x1080", "2560x1440"] becomes
        /// "1920x1080,2560x1440". primary_refresh_hz is left out when the rate is zero or negative.
        /// </summary>
        public static void DisplayProfile(IReadOnlyList<string> resolutions, int displayCount, int primaryRefreshHz)
        {
            var p = new Dictionary<string, object>
            {
                ["display_count"] = displayCount,
                ["resolutions"] = string.Join(",", resolutions),
            };
            if (primaryRefreshHz > 0) p["primary_refresh_hz"] = primaryRefreshHz;
            SendWithParams("dordedor_display_profile", p);
        }

        /// <summary>Free / paid.</summary>
        internal static string SubscriptionPlan(bool isPayingSubscriber) => isPayingSubscriber ? "monthly" : "free";

        /// <summary>trial / paid / free — an active trial wins over a paid flag.</summary>
        internal static string Plan(bool isPayingSubscriber, bool trialActive) =>
            trialActive ? "trial" : (isPayingSubscriber ? "paid" : "free");

        /// <summary>"paid", "trial", "free", or "unknown" when the entitlement has not been resolved.</summary>
        internal static string AccessTier(bool isPayingSubscriber, bool trialActive, bool resolved) =>
            !resolved ? "unknown" : (trialActive ? "trial" : (isPayingSubscriber ? "paid" : "free"));

        /// <summary>Tier of the current user; a signed-in user without a cached entitlement is unresolved.</summary>
        internal static string CurrentAccessTier()
        {
            // A signed-out user counts as resolved and is classified from the entitlement flags. A
            // signed-in user whose Current entitlement is null gets "unknown".
            var signedIn = !string.IsNullOrEmpty(DORDEDOR.Auth.AuthManager.Shared.Uid);
            return AccessTier(
                EntitlementManager.Shared.IsPayingSubscriber,
                EntitlementManager.Shared.IsTrialActive,
                !signedIn || EntitlementManager.Shared.Current != null);
        }

        public static void RecorderPresent(RecorderSession session)
        {
            // Copies the session's fields as they are, except is_free, which becomes a string.
            SendWithParams("dordedor_recorder_present", new Dictionary<string, object>
            {
                ["duration_s"] = session.DurationSeconds,
                ["access"] = session.Access,
                ["is_free"] = session.IsFree ? "true" : "false",
                ["loops_seen"] = session.LoopsSeen,
                ["displays"] = session.Displays,
                ["process"] = session.Process,
            });
        }

        public static void TrialEnded()                => Send("dordedor_trial_ended");
        /// <summary>
        /// The anonymous object's property name, method, becomes the parameter key through Send.
        /// </summary>
        public static void Signup(string method)       => Send("dordedor_signup",      new { method });
        public static void Signin(string method)       => Send("dordedor_signin",      new { method });

        public static void SubscribeSuccess()          => Send("dordedor_subscribe_success");
        /// <summary>A checkout launch that failed before a checkout URL was produced.</summary>
        public static void CheckoutStartFailed(Exception ex, string? source)
        {
            SendWithParams("dordedor_checkout_start_failed", CheckoutStartFailedParams(ex, source));
        }

        /// <summary>Classifies the exception into a reason: HTTP status, network kind, bad response,
        /// or token.</summary>
        internal static Dictionary<string, object> CheckoutStartFailedParams(Exception ex, string? source)
        {
            // source is added only when it is non-empty, and reason is always set by the switch
            // below.
            var p = new Dictionary<string, object>();
            if (!string.IsNullOrEmpty(source)) p["source"] = source;
            // The first matching case wins. A CloudFunctionsHttpException with status 503 gives
            // reason "http" and http_status 503. An unavailable exception gives "network" with its
            // Kind name in lower case. Any exception not listed falls through to "token".
            switch (ex)
            {
                case CloudFunctionsHttpException h:
                    p["reason"] = "http";
                    p["http_status"] = h.StatusCode;
                    break;
                case CloudFunctionsUnavailableException u:
                    p["reason"] = "network";
                    p["error_code"] = u.Kind.ToString().ToLowerInvariant();
                    break;
                case JsonException or KeyNotFoundException or UriFormatException or InvalidCheckoutUrlException:
                    p["reason"] = "bad_response";
                    break;
                default:
                    p["reason"] = "token";
                    break;
            }
            return p;
        }
        public static void SignInPitchShown()          => Send("dordedor_signin_pitch_shown");
        public static void FontFallback(int replacedCount) => Send("dordedor_font_fallback", new { replaced_count = replacedCount });

        /// <summary>
        /// recovered is serialized as a JSON boolean, unlike the string "true"/"false" used for
        /// is_free elsewhere.
        /// </summary>
        public static void ResourceDictionaryMissing(string source, bool recovered) =>
            Send("dordedor_resource_dictionary_missing", new { source, recovered });

        public static void SubscriptionModalViewed(string? source = null)
        {
            // With a null or empty source, the event carries only the platform parameter that
            // SendWithParams adds.
            var p = new Dictionary<string, object>();
            if (!string.IsNullOrEmpty(source)) p["source"] = source;
            SendWithParams("dordedor_paywall_view", p);
        }

        public static void AdjustLoopLockedTapped(string loopId) => Send("dordedor_adjust_loop_locked_tapped", new { loop_id = loopId });
        public static void SubscribeButtonClicked()    => Send("dordedor_subscribe_intent");

        /// <summary>A locked (paid) loop was selected.</summary>
        public static void LockedLoopTapped(string loopId) => Send("dordedor_locked_loop_tapped", new { loop_id = loopId });
        public static void UserVideoImported()         => Send("dordedor_user_video_imported");

        /// <summary>
        /// uptime_s is milliseconds since system start divided by 1000 with integer division, so
        /// 125999 ms gives 125. The OS version is read when the event is built.
        /// </summary>
        public static void PlaybackStall(string loopId, string displayId, bool autoRecovered)
            => Send("dordedor_playback_stall", new
            {
                loop_id = loopId,
                display_id = displayId,
                os_version = Environment.OSVersion.Version.ToString(),
                uptime_s = Environment.TickCount64 / 1000,
                auto_recovered = autoRecovered,
            });

        // ── Loop-playback telemetry ──
        public static void DisplayFrozen(string source, string? displayName, string? loopId, string? loopTitle)
        {
            // Only source is always present; the name, loop id and title are added when they are
            // non-empty.
            var p = new Dictionary<string, object> { ["source"] = source };
            if (!string.IsNullOrEmpty(displayName)) p["display_name"] = displayName;
            if (!string.IsNullOrEmpty(loopId)) p["loop_id"] = loopId;
            if (!string.IsNullOrEmpty(loopTitle)) p["loop_title"] = loopTitle;
            SendWithParams("dordedor_display_frozen", p);
        }

        public static void DisplayUnfrozen(string source, long frozenDurationMs, string? displayName)
        {
            // The frozen duration comes from the caller as-is, and this method does not touch the
            // playtime tracker.
            var p = new Dictionary<string, object>
            {
                ["source"] = source,
                ["frozen_duration_ms"] = frozenDurationMs,
            };
            if (!string.IsNullOrEmpty(displayName)) p["display_name"] = displayName;
            SendWithParams("dordedor_display_unfrozen", p);
        }

        public static void LoopPlayedOnDisplay(string loopId, string loopTitle, bool isFree,
                                               string scope, string source, int displayCount, string? displayName,
                                               string? displayId)
        {
            // With a null display id, only dordedor_loop_played is sent. No session or playtime
            // tracking starts, and a later stop has nothing to match.
            if (displayId is not null)
            {
                // A new loop on the same display replaces its session without sending
                // dordedor_loop_stopped for the previous one.
                lock (_sessionGate)
                    _sessions[displayId] = new(loopId, loopTitle, isFree, displayName, DateTimeOffset.UtcNow);
                // The timer is started before the tracker learns of the display, so the new window
                // is ticked from the next minute onward.
                EnsurePlaytimeTimerRunning();
                // Any flushes the tracker returns for this start are sent right away.
                FlushPlaytime(_playtime.DisplayStarted(displayId, loopId, loopTitle, isFree, DateTimeOffset.UtcNow));
            }
            // dordedor_loop_played is sent whether or not a display id was given.
            var p = new Dictionary<string, object>
            {
                ["loop_id"] = loopId, ["loop_title"] = loopTitle,
                ["is_free"] = isFree ? "true" : "false",
                ["scope"] = scope, ["source"] = source,
                ["display_count"] = displayCount,
            };
            if (!string.IsNullOrEmpty(displayName)) p["display_name"] = displayName;
            SendWithParams("dordedor_loop_played", p);
        }

        public static void LoopStoppedOnDisplay(string displayId, string reason)
        {
            PlaySession session;
            lock (_sessionGate)
            {
                // An unknown display id returns without sending anything or touching the tracker.
                // The removal happens inside the same lock, so two concurrent stops for one
                // display produce only one stopped event.
                if (!_sessions.TryGetValue(displayId, out session!)) return;
                _sessions.Remove(displayId);
            }
            // duration_ms is wall time since the session started, so a session started 150 s ago
            // gives 150000. play_seconds comes from the tracker and can differ from it.
            var durationMs = (long)(DateTimeOffset.UtcNow - session.StartedAt).TotalMilliseconds;
            // Windows the tracker closes for this stop go out as heartbeats before the stopped
            // event is sent.
            var (playSeconds, flushes) = _playtime.DisplayStopped(displayId, DateTimeOffset.UtcNow);
            FlushPlaytime(flushes);

            var p = new Dictionary<string, object>
            {
                ["loop_id"] = session.LoopId, ["loop_title"] = session.LoopTitle,
                ["is_free"] = session.IsFree ? "true" : "false",
                ["duration_ms"] = durationMs, ["reason"] = reason,
                ["play_seconds"] = playSeconds,
            };
            if (!string.IsNullOrEmpty(session.DisplayName)) p["display_name"] = session.DisplayName;
            SendWithParams("dordedor_loop_stopped", p);
            // The stopped display's seconds are recorded here, in addition to any heartbeat
            // flushes sent above.
            PlaytimeFirestoreSync.RecordPlaySeconds(playSeconds);
        }

        /// <summary>
        /// StartedAt is captured from UtcNow when the loop is played and is used only to compute
        /// duration_ms.
        /// </summary>
        private sealed record PlaySession(string LoopId, string LoopTitle, bool IsFree, string? DisplayName, DateTimeOffset StartedAt);

        private static void Send(string eventName, object? parameters = null)
        {
            // Reads every public instance property of the object, typically an anonymous type, and
            // drops any that are null, so new { loop_id = id } becomes a single "loop_id" entry.
            var dict = new Dictionary<string, object>();
            if (parameters != null)
                foreach (var prop in parameters.GetType().GetProperties())
                {
                    var val = prop.GetValue(parameters);
                    if (val != null) dict[prop.Name] = val;
                }
            SendWithParams(eventName, dict);
        }

        private static void SendWithParams(string eventName, Dictionary<string, object> parameters)
        {
            // Returns at once; the entitlement reads, serialization and post all run on the thread
            // pool. Because "platform" is written into the caller's dictionary from that task, a
            // dictionary should not be reused after it is passed in.
            _ = Task.Run(async () =>
            {
                try
                {
                    parameters["platform"] = "windows";
                    // User properties are a snapshot taken when the task runs, not when the event
                    // was raised.
                    var paying = EntitlementManager.Shared.IsPayingSubscriber;
                    var trial = EntitlementManager.Shared.IsTrialActive;
                    var version = CloudFunctions.AppVersionInfo().version;
                    var userProps = new Dictionary<string, object>
                    {
                        ["product"] = new { value = "dordedor" },
                        ["platform"] = new { value = "windows" },
                        ["app_version"] = new { value = version },
                        ["is_subscriber"] = new { value = paying ? "true" : "false" },
                        ["subscription_plan"] = new { value = SubscriptionPlan(paying) },
                        ["plan"] = new { value = Plan(paying, trial) },
                    };
                    object payload;
                    var uid = DORDEDOR.Auth.AuthManager.Shared.Uid;
                    // Two separate anonymous shapes let user_id be left out entirely when signed
                    // out, instead of being sent as null.
                    if (!string.IsNullOrEmpty(uid))
                        payload = new { app_instance_id = AppInstanceId, user_id = uid, user_properties = userProps,
                            events = new[] { new { name = eventName, @params = parameters } } };
                    else
                        payload = new { app_instance_id = AppInstanceId, user_properties = userProps,
                            events = new[] { new { name = eventName, @params = parameters } } };

                    var json = JsonSerializer.Serialize(payload);
                    var url = $"{Endpoint}?firebase_app_id={FirebaseAppId}&api_secret={ApiSecret}";
                    // The response is not inspected, so error statuses are ignored just like
                    // thrown exceptions.
                    await Http.PostAsync(url, new StringContent(json, Encoding.UTF8, "application/json"));
                }
                catch { /* analytics is best-effort, fire-and-forget */ }
            });
        }
    }
}
