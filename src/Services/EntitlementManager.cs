using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;
using NSec.Cryptography;
using DORDEDOR.Auth;
using DORDEDOR.Models;
using DORDEDOR.Utilities;

namespace DORDEDOR.Services;

/// <summary>Client-side entitlement state.</summary>
public sealed class EntitlementManager
{
    private static readonly TimeSpan AutoRefreshInterval = TimeSpan.FromHours(24);
    private static readonly string CacheDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DORDEDOR");
    private static readonly string CachePath = Path.Combine(CacheDir, "entitlement.cache");
    private static readonly string MetaPath = Path.Combine(CacheDir, "entitlement.meta");
    private static readonly string ClockPath = Path.Combine(CacheDir, "entitlement.clock");

    public static EntitlementManager Shared { get; } = new();

    // Raw Ed25519 public key, base64.
    private const string PublicKeyB64 =
        "Va2pmq6Yff1G7y2TsLLdP2M59SpAS8MCqZxWu5keb9I=";

    private Entitlement? _current;
    private readonly object _gate = new();         // guards _inflight
    private System.Threading.Timer? _refreshTimer;
    private System.Threading.Timer? _expiryTimer;      // due-driven check at the exact grace boundary
    private TrustedClock _clock;                       // monotonic clock; never reads wall time backwards
    // Throttle for the stale-status recheck. Starts at its default value, so
    // the first recheck always fires.
    private DateTimeOffset _lastStatusRecheck;
    private readonly object _clockGate = new();    // guards _clock
    // Coalesces concurrent RefreshAsync() calls into one in-flight request —
    // launch refresh, callers that refresh before fetching, and the 24 h timer
    // can otherwise overlap into duplicate requests.
    private Task? _inflight;

    /// <inheritdoc cref="DORDEDOR.Services.EntitlementGrace.State"/>
    public enum GraceState
    {
        /// <summary>No trusted check yet (no cache and no successful server round-trip).</summary>
        Unknown,
        Active,
        NearingExpiry,
        Expired,
    }

    /// <summary>Verified entitlement payload.
    /// JsonPropertyName attributes required — the signed JSON uses camelCase.</summary>
    public sealed class Entitlement
    {
        [JsonPropertyName("userId")] public string UserId { get; set; } = "";
        [JsonPropertyName("active")] public bool Active { get; set; }
        [JsonPropertyName("plan")] public string Plan { get; set; } = "free";
        [JsonPropertyName("issuedAt")] public long IssuedAt { get; set; }
        [JsonPropertyName("expiresAt")] public long ExpiresAt { get; set; }
        [JsonPropertyName("entitlementVersion")] public int EntitlementVersion { get; set; }
        [JsonPropertyName("ownedLoopIds")] public List<string> OwnedLoopIds { get; set; } = new();

        [JsonIgnore] public DateTimeOffset ExpiresDate => DateTimeOffset.FromUnixTimeSeconds(ExpiresAt);
    }

    private sealed class CachedEntitlement
    {
        public string PayloadB64 { get; set; } = "";
        public string SignatureB64 { get; set; } = "";
        public long ServerTime { get; set; }
        public int HighWaterVersion { get; set; }
        public long CachedAt { get; set; }
    }

    /// <summary>Per-user anti-replay meta. Backward-compatible: a missing meta
    /// file just starts every account from version 0.</summary>
    private sealed class TrustMeta
    {
        /// <summary>Highest signed entitlementVersion this install has accepted for the user.</summary>
        public int HighWaterVersion { get; set; }
        /// <summary>issuedAt of the newest accepted payload.</summary>
        public long LastIssuedAt { get; set; }
    }

    /// <summary>
    /// The monotonic clock behind every hard grace window, read under _clockGate.
    /// </summary>
    public long TrustedNow()
    {
        // Reads without saving; AdvanceClock is the path that persists the clock.
        lock (_clockGate) return _clock.Now(WallSeconds(), UptimeSeconds());
    }

    /// <summary>Folds the elapsed span into the clock and saves it. Called from
    /// the periodic checker and every grace-state recompute.</summary>
    private long AdvanceClock()
    {
        lock (_clockGate)
        {
            // Saved on every advance, so a restart resumes from the furthest point reached rather
            // than from the wall clock.
            _clock = _clock.Advance(WallSeconds(), UptimeSeconds());
            SaveClock(_clock);
            return _clock.Wall;
        }
    }

    /// <summary>A newer verified payload re-anchors the clock to the given
    /// signed time.</summary>
    private void ResetClock(long serverTime)
    {
        lock (_clockGate)
        {
            // Anchored to the signed time paired with current uptime, so later readings count
            // forward from a value the server vouched for.
            _clock = TrustedClock.FromServer(serverTime, UptimeSeconds());
            SaveClock(_clock);
        }
    }

    private static long WallSeconds() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    /// <summary>
    /// Whole seconds since boot; TickCount64 is milliseconds, so 90500 ms becomes 90 s.
    /// </summary>
    private static long UptimeSeconds() => Environment.TickCount64 / 1000;

    private static TrustedClock LoadClock()
    {
        try
        {
            if (System.IO.File.Exists(ClockPath))
            {
                var json = ProtectedData.Unprotect(File.ReadAllBytes(ClockPath), null, DataProtectionScope.CurrentUser);
                var clock = JsonSerializer.Deserialize<TrustedClock>(json);
                // Wall 0 or below is treated as no saved clock, so a default or empty record never
                // anchors the monotonic clock at the epoch.
                if (clock.Wall > 0) return clock;
            }
        }
        catch { /* unreadable clock file — fall through to a fresh clock */ }
        // A fresh clock starts from the current wall time, so after losing the clock file the
        // grace window is measured from now.
        return new TrustedClock(WallSeconds(), UptimeSeconds());
    }

    private static void SaveClock(TrustedClock clock)
    {
        try
        {
            var json = JsonSerializer.SerializeToUtf8Bytes(clock);
            File.WriteAllBytes(ClockPath, ProtectedData.Protect(json, null, DataProtectionScope.CurrentUser));
        }
        catch { /* non-fatal — the in-memory clock still protects this run */ }
    }

    private EntitlementManager()
    {
        // Must run before LoadClock and LoadCached, which read files from this directory;
        // CreateDirectory does nothing if it already exists.
        Directory.CreateDirectory(CacheDir);
        _clock = LoadClock();
        // The cache is loaded before the grace state is computed, since RecomputeGraceState reads
        // Current and would otherwise always yield Unknown.
        LoadCached();
        RecomputeGraceState();
    }

    // MARK: - User attribution
    //
    // HasActiveSubscription gates feature access, so applying another account's
    // flag would grant or deny entitlement off the wrong account. BelongsToCurrentUser
    // is therefore the outermost gate on every flag — a cached/in-memory entitlement
    // is only honored when it belongs to the signed-in account.
    // Case-sensitive exact compare; payload.UserId (signed by the server) is the
    // authoritative identity for this check.
    private static bool BelongsToCurrentUser(Entitlement e)
        => !string.IsNullOrEmpty(e.UserId) && e.UserId == AuthManager.Shared.Uid;

    // Private set so Current always pairs with a fresh owned-id set.
    public Entitlement? Current
    {
        get => _current;
        private set
        {
            _current = value;
            // Rebuilt on every assignment, so IsOwned never sees owned ids left over from a
            // previous entitlement or account.
            _ownedLoopIds = value is null
                ? new HashSet<string>()
                : new HashSet<string>(value.OwnedLoopIds);
        }
    }

    public GraceState State { get; private set; } = GraceState.Unknown;
    public DateTimeOffset? LastRefreshDate { get; private set; }
    public string? LastRefreshError { get; private set; }

    public event Action? StateChanged;

    /// <summary>Cache key for owned-by-this-entitlement lookups.</summary>
    private HashSet<string> _ownedLoopIds = new();

    /// <summary>
    /// Stable key for loop content derived from the current entitlement:
    /// loop.Id repeats across sign-outs and server-side revocation without
    /// restart, so content keyed by id alone goes stale after entitlement
    /// changes. Covers every field that changes what's unlocked.
    /// </summary>
    public string ContentKey
    {
        get
        {
            var e = Current;
            if (e is null) return "none";
            // Case-sensitive Ordinal, so the key doesn't depend on culture.
            var owned = string.Join(",", e.OwnedLoopIds.OrderBy(x => x, StringComparer.Ordinal));
            // Example: user "u1", active, plan "trial", expiry 1700000000, owned ["b","a"] gives
            // "u1|True|trial|1700000000|a,b".
            return $"{e.UserId}|{e.Active}|{e.Plan}|{e.ExpiresAt}|{owned}";
        }
    }

    /// <summary>
    /// All three must hold: an active flag alone does not grant access if the entitlement is for
    /// another account or grace has run out.
    /// </summary>
    public bool HasActiveSubscription => Current is { Active: true } e
        && BelongsToCurrentUser(e) && State != GraceState.Expired;

    // True only for the free login trial; a paying `active` subscriber is never
    // a trial. Gated like HasActiveSubscription (BelongsToCurrentUser + the
    // expired-grace guard).
    public bool IsTrialActive => Current is { Active: true, Plan: "trial" } e
        && BelongsToCurrentUser(e) && State != GraceState.Expired;

    // True for a paying subscriber — an active entitlement that isn't the free
    // login trial.
    public bool IsPayingSubscriber => HasActiveSubscription && !IsTrialActive;

    // Expiry of the active trial; null when there is no active trial.
    public DateTimeOffset? TrialEndsAt => IsTrialActive ? Current!.ExpiresDate : null;

    /// <summary>
    /// The user has *some* form of editor access this session, even when no
    /// server entitlement has been fetched: an active entitlement, or — while
    /// the grace window hasn't expired — either of two non-entitlement sources:
    ///
    /// * <see cref="AuthManager.IsSubscribed"/> — the account's subscription status.
    /// * <see cref="AuthManager.TrialActive"/> — the account's web trial, so a
    ///   first DORDEDOR login grants editor access before the async entitlement
    ///   fetch lands.
    /// </summary>
    public bool HasFullAccess =>
        HasActiveSubscription
        || State != GraceState.Expired
            && (AuthManager.Shared.IsSubscribed || AuthManager.Shared.TrialActive);

    /// <summary>Whether the (already-fetched) entitlement grants the given loop.</summary>
    public bool IsOwned(string loopId) => Current is { } e
        && BelongsToCurrentUser(e) && _ownedLoopIds.Contains(loopId);

    public bool IsUnlocked(Loop loop) =>
        PlaybackGate.Allowed(loop.Free, IsOwned(loop.Id), HasActiveSubscription);

    // Playback decisions use the same path as the unlock indicator.
    public bool IsPlaybackAllowed(Loop loop) => IsUnlocked(loop);

    /// <summary>
    /// Remaining grace. Null means "no grace deadline populated yet" — first
    /// launch before fetch, or signed-out — NOT "zero grace left", so renderers
    /// must not map null to urgent copy.
    /// </summary>
    public TimeSpan? TimeRemainingInGrace()
    {
        // Null here is not zero; a null entitlement gives no deadline rather than an expired one.
        if (Current is not { } e) return null;
        // The monotonic clock, not the wall: a shrunken wall span can't shorten it.
        var remaining = EntitlementGrace.RemainingSeconds(e.ExpiresAt, e.IssuedAt, TrustedNow());
        return TimeSpan.FromSeconds(remaining);
    }

    public Task RefreshAsync()
    {
        lock (_gate)
        {
            // Concurrent callers share the running task, so only one fetch is in flight at a time.
            if (_inflight is { IsCompleted: false }) return _inflight;
            return _inflight = PerformRefreshAsync();
        }
    }

    public void Start()
    {
        // The refresh is not awaited, so Start returns before the first fetch completes.
        _ = RefreshAsync();
        _refreshTimer?.Dispose();
        _refreshTimer = new System.Threading.Timer(
            _ => _ = RefreshAsync(), null, AutoRefreshInterval, AutoRefreshInterval);

        // A monotonic timer does not advance during sleep, so without these two
        // the grace Expired transition could fire late after a resume.
        // The power event checks immediately so the lockout surface appears
        // as soon as the machine wakes.
        _expiryTimer?.Dispose();
        _expiryTimer = new System.Threading.Timer(
            _ => _ = CheckExpiryAsync(), null, NextExpiryCheck(), Timeout.InfiniteTimeSpan);
        // Unsubscribing first keeps repeated Start calls from attaching the handler twice.
        SystemEvents.PowerModeChanged -= OnPowerModeChanged;
        SystemEvents.PowerModeChanged += OnPowerModeChanged;
    }

    private void OnPowerModeChanged(object? sender, PowerModeChangedEventArgs e)
    {
        if (e.Mode == PowerModes.Resume) _ = CheckExpiryAsync();
    }

    public void Stop()
    {
        _refreshTimer?.Dispose();
        _refreshTimer = null;
        _expiryTimer?.Dispose();
        _expiryTimer = null;
        SystemEvents.PowerModeChanged -= OnPowerModeChanged;
    }

    /// <summary>
    /// Called when the grace boundary is due. Any failure is contained and the
    /// timer is always re-armed, so the boundary is never skipped.
    /// </summary>
    private async Task CheckExpiryAsync()
    {
        try
        {
            var oldState = State;
            if (Current is { } e
                && oldState != GraceState.Expired
                && EntitlementGrace.RemainingSeconds(e.ExpiresAt, e.IssuedAt, AdvanceClock()) == 0)
            {
                await RefreshAsync();
            }
            else
            {
                RecomputeGraceState();
                // Raised only on an actual transition, so the periodic check does not wake the UI
                // for nothing.
                if (State != oldState) RaiseStateChanged();
            }
            RecheckStaleStatus();
        }
        catch (Exception ex)
        {
            StartupDiagnostics.Trace($"[entitlement] expiry check failed: {ex.GetType().Name}: {ex.Message}");
        }
        finally
        {
            ArmExpiryTimer();
        }
    }

    /// <summary>Delay until the next expiry check.</summary>
    private TimeSpan NextExpiryCheck()
    {
        // No entitlement → no grace boundary to race; idle at the max interval.
        if (Current is not { } e) return EntitlementGrace.MaxCheckInterval;
        var remainingSeconds = EntitlementGrace.RemainingSeconds(
            e.ExpiresAt, e.IssuedAt, TrustedNow());
        // The delay shrinks as the boundary nears, via EntitlementGrace.NextCheck.
        return EntitlementGrace.NextCheck(remainingSeconds);
    }

    private void ArmExpiryTimer()
    {
        // Stop() may dispose the timer concurrently; ignore that race.
        try
        {
            _expiryTimer?.Change(NextExpiryCheck(), Timeout.InfiniteTimeSpan);
        }
        catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// Backstop for a stale account status: when the account claims access
    /// the entitlement doesn't grant, re-fetch the subscription status, at
    /// most once every 10 minutes.
    /// </summary>
    private void RecheckStaleStatus()
    {
        var auth = AuthManager.Shared;
        // Runs only when an entitlement exists but doesn't grant access, while the account still
        // claims a subscription or trial.
        if (Current is null || HasActiveSubscription || !(auth.IsSubscribed || auth.TrialActive)) return;
        // Throttle: skip if the last recheck was recent, unless the wall clock
        // has stepped back past it.
        if (DateTimeOffset.UtcNow - _lastStatusRecheck < TimeSpan.FromMinutes(10)
            && _lastStatusRecheck <= DateTimeOffset.UtcNow)
            return;
        _lastStatusRecheck = DateTimeOffset.UtcNow;
        // Not awaited; the status arrives asynchronously and feeds the next HasFullAccess
        // evaluation.
        _ = auth.FetchSubscriptionStatusAsync();
    }

    /// <summary>
    /// StateChanged subscribers touch WPF. The expiry timer, the 24 h
    /// refresh timer, and SystemEvents.PowerModeChanged all run on
    /// non-UI threads, so the event is marshalled to the dispatcher.
    /// </summary>
    private void RaiseStateChanged()
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
            dispatcher.BeginInvoke(() => StateChanged?.Invoke());
        else
            StateChanged?.Invoke();
    }

    /// <summary>Drops the entitlement state in memory and on disk. Called on
    /// sign-out. The per-user meta record is intentionally KEPT — it is what
    /// keeps anti-replay effective after sign-out/in; deleting it would let a
    /// captured older entitlement be replayed into a cleared state.</summary>
    public void Clear()
    {
        Current = null;
        State = GraceState.Unknown;
        LastRefreshDate = null;
        LastRefreshError = null;
        try { if (File.Exists(CachePath)) File.Delete(CachePath); }
        catch { }
        // Invoked directly, not through RaiseStateChanged, so subscribers run on the calling
        // thread.
        StateChanged?.Invoke();
    }

    /// <summary>Whether playback is blocked by connectivity (no entitlement yet)
    /// rather than an ended subscription — the two need different remediation.</summary>
    public bool IsConnectivityProblem => Current is null && LastRefreshError is not null;

    public const string ConnectivityLockedMessage =
        "Can't reach DORDEDOR to verify your account. Check your internet connection and " +
        "try again. Live wallpapers you own play offline forever after the first " +
        "download; a subscription re-checks about once a day and must reconnect at " +
        "least every 7 days.";

    private const string GraceExpiredMessage =
        "Offline grace expired — reconnect to resume your subscription. " +
        "Live wallpapers you own still play offline.";

    private const string AccessEndedMessage =
        "Your full access has ended, so this live wallpaper is back behind the " +
        "subscription. Live wallpapers you own still play offline.";

    /// <summary>Why playback is blocked, for overlays and the player. Distinct
    /// causes, each with its own remedy: no entitlement could be fetched, the
    /// grace window ran out (reconnect; owned loops keep working), or the
    /// subscription genuinely ended (no reconnect will help).</summary>
    public string PlaybackBlockedMessage()
    {
        if (IsConnectivityProblem) return ConnectivityLockedMessage;
        // Checked after the connectivity case: with no entitlement at all, the connectivity
        // message takes priority over the grace one.
        return State == GraceState.Expired ? GraceExpiredMessage : AccessEndedMessage;
    }

    private async Task PerformRefreshAsync()
    {
        try
        {
            if (!AuthManager.Shared.IsSignedIn)
            {
                // Nothing to check yet. Leave state exactly as-is — clearing
                // would drop a valid cached entitlement — and carry no error:
                // this is not a connectivity failure.
                LastRefreshError = null;
                // The finally block still runs, so grace state is recomputed and StateChanged is
                // raised even when signed out.
                return;
            }
            Ingest(await CloudFunctions.GetEntitlementAsync());
            LastRefreshDate = DateTimeOffset.UtcNow;
            LastRefreshError = null;
        }
        catch (Exception e)
        {
            // The previous Current is kept on failure, so an offline launch keeps honoring the
            // cached entitlement until grace expires.
            LastRefreshError = e.Message;
        }
        finally
        {
            // Just fetched — re-arm the expiry timer to the grace boundary.
            RecomputeGraceState();
            ArmExpiryTimer();
            RaiseStateChanged();
            // Cleared before RecheckStaleStatus, so a refresh started from there is not handed
            // this finishing task.
            lock (_gate) _inflight = null;
            RecheckStaleStatus();
        }
    }

    // MARK: - Verification & cache

    private void Ingest(CloudFunctions.EntitlementResponse response)
    {
        var payload = Convert.FromBase64String(response.Payload);
        var signature = Convert.FromBase64String(response.Signature);

        // Verified before deserializing, so no field of an unsigned payload is ever read.
        VerifySignature(payload, signature);

        var decoded = JsonSerializer.Deserialize<Entitlement>(payload)
            ?? throw new InvalidDataException("Entitlement payload deserialised to null");

        StartupDiagnostics.Trace(
            $"[entitlement] server says active={decoded.Active} plan={decoded.Plan} " +
            $"v{decoded.EntitlementVersion} expires={DateTimeOffset.FromUnixTimeSeconds(decoded.ExpiresAt):u} " +
            $"owned={decoded.OwnedLoopIds.Count} serverTime={DateTimeOffset.FromUnixTimeSeconds(response.ServerTime):u}");
        var uid = AuthManager.Shared.Uid;
        // A null Uid skips this check, but BelongsToCurrentUser still refuses such an entitlement
        // when access is evaluated.
        if (uid is not null && decoded.UserId != uid)
            throw new InvalidDataException(
                $"Entitlement payload is for a different account (got uid {decoded.UserId})");

        // Per-user anti-replay. A per-user record — never one
        // global counter, which would cross-poison A→B→A sign-outs.
        var userId = decoded.UserId ?? "";
        var metaMap = LoadMetaMap();
        metaMap.TryGetValue(userId, out var meta);
        meta ??= new TrustMeta();
        var trust = EntitlementTrust.Evaluate(
            meta.HighWaterVersion, meta.LastIssuedAt, decoded.EntitlementVersion, decoded.IssuedAt);
        if (!trust.Accepted)
            throw new InvalidDataException(trust.Reason == EntitlementTrust.RejectReason.VersionReplay
                ? $"Entitlement version replay for uid {userId}: got v{decoded.EntitlementVersion}, already saw v{meta.HighWaterVersion}"
                : "Entitlement is older than one already received");

        // Only after validity is confirmed, so a throw above leaves the high
        // water untouched.
        meta.HighWaterVersion = trust.NewHighWater;
        meta.LastIssuedAt = trust.NewLastIssued;

        metaMap[userId] = meta;
        // Meta is saved before the cache and Current, so a crash afterward can only reject an
        // older payload, never lose the high-water mark.
        SaveMetaMap(metaMap);

        // A newer verified payload re-anchors the clock; an older one moves
        // nothing, so replays cannot bend the lockout.
        if (trust.MovesClock) ResetClock(decoded.IssuedAt);

        var cached = new CachedEntitlement
        {
            PayloadB64 = response.Payload,
            SignatureB64 = response.Signature,
            ServerTime = response.ServerTime,
            HighWaterVersion = meta.HighWaterVersion,
            CachedAt = WallSeconds(),
        };
        PersistCache(cached);
        // Set last, only after every check and both writes have succeeded.
        Current = decoded;
    }

    private static void VerifySignature(byte[] payload, byte[] signature)
    {
        var publicKey = Convert.FromBase64String(PublicKeyB64);
        var algorithm = SignatureAlgorithm.Ed25519;
        // RawPublicKey expects the 32-byte Ed25519 key.
        var key = PublicKey.Import(algorithm, publicKey, KeyBlobFormat.RawPublicKey);
        if (!algorithm.Verify(key, payload, signature))
            throw new CryptographicException("Entitlement signature did not verify");
    }

    private void LoadCached()
    {
        try
        {
            if (!File.Exists(CachePath)) return;
            var encrypted = File.ReadAllBytes(CachePath);
            var json = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
            var cached = JsonSerializer.Deserialize<CachedEntitlement>(json);
            if (cached is null) return;
            var payload = Convert.FromBase64String(cached.PayloadB64);
            var signature = Convert.FromBase64String(cached.SignatureB64);
            VerifySignature(payload, signature);
            var entitlement = JsonSerializer.Deserialize<Entitlement>(payload)
                ?? throw new InvalidDataException("Cached entitlement payload deserialised to null");

            // A cached entitlement must be for whoever is signed in. If it
            // belongs to a different account (defense in depth — Clear() already
            // removes this file at sign-out), drop it rather than honoring it.
            var uid = AuthManager.Shared.Uid;
            // Unlike Ingest, a null Uid here also discards the cache, so a cached entitlement
            // never loads without a signed-in account.
            if (uid is null || entitlement.UserId != uid)
                throw new InvalidDataException(
                    "Cached entitlement belongs to a different account");

            Current = entitlement;
        }
        catch
        {
            // Corrupt/unverifiable cache — discard it
            try { if (File.Exists(CachePath)) File.Delete(CachePath); }
            catch { }
        }
    }

    private static void PersistCache(CachedEntitlement cached)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(cached);
        var encrypted = ProtectedData.Protect(json, null, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(CachePath, encrypted);
    }

    // MARK: - Per-user anti-replay meta

    private static Dictionary<string, TrustMeta> LoadMetaMap()
    {
        try
        {
            if (!File.Exists(MetaPath)) return new();
            var encrypted = File.ReadAllBytes(MetaPath);
            var json = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<Dictionary<string, TrustMeta>>(json) ?? new();
        }
        catch { return new(); }
    }

    private static void SaveMetaMap(Dictionary<string, TrustMeta> map)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(map);
        var encrypted = ProtectedData.Protect(json, null, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(MetaPath, encrypted);
    }

    /// <summary>Recomputes the grace state from the advanced trusted clock.</summary>
    private void RecomputeGraceState()
    {
        // The clock advances and is saved on every recompute, whether or not an entitlement
        // exists.
        var serverNow = AdvanceClock();
        var newState = Current is { } current
            ? EntitlementGrace.State(current.ExpiresAt, current.IssuedAt, serverNow)
            : GraceState.Unknown;
        if (newState != State) StartupDiagnostics.Trace($"[entitlement] grace {State} -> {newState}");
        State = newState;
    }
}
