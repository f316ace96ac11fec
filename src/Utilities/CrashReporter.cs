using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using DORDEDOR.Auth;
using DORDEDOR.Services;

namespace DORDEDOR.Utilities;

/// <summary>
/// Self-serve crash reporter. Persists each fault as an install-id-keyed report
/// and uploads it to the submitCrash endpoint.
/// </summary>
internal static class CrashReporter
{
    /// <summary>
    /// Everything the reporter keeps lives under one per-user folder: the pending reports, the
    /// breadcrumb and the dedup map.
    /// </summary>
    static readonly string BaseDir =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DORDEDOR");
    static readonly string CrashDir = Path.Combine(BaseDir, "crashes");
    static readonly string BreadcrumbPath = Path.Combine(BaseDir, "breadcrumb.json");
    static readonly string DedupPath = Path.Combine(BaseDir, "crash-uploads.json");
    static readonly string SubmitUrl = BackendUrl.Resolve("https://functions.example/submitCrash");
    const int MaxPendingReports = 10;
    const int MaxUploadsPerLaunch = 3;
    const int MaxCallStackBytes = 16 * 1024;
    /// <summary>
    /// Seven days in milliseconds: 7 × 24 × 60 × 60 × 1000 = 604,800,000. It is long-suffixed so
    /// the product is computed in 64-bit.
    /// </summary>
    const long DedupWindowMs = 7L * 24 * 60 * 60 * 1000;
    /// <summary>
    /// One shared client for the whole process. The 15 s timeout bounds each upload, so one failed
    /// POST ends that pass instead of hanging it.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>
    /// 0 until Initialize has run once. It is an int, not a bool, so Interlocked.Exchange can claim
    /// it atomically.
    /// </summary>
    static int _initialized;
    // Loop breadcrumb: the in-flight loopId + display count, written at playback start
    // so a lifetime that dies without the player's Disposed running (power loss,
    // external kill) still leaves an attributable crash report.
    static volatile string? _loopId;
    static volatile int _displayCount;
    static string? _hwModel;                                // cached Win32_ComputerSystem lookup
    static volatile bool _shuttingDown;                     // clean-exit latch: no reports after this

    /// <summary>Restores the in-flight loop identity persisted by a previous
    /// lifetime so its crash carries loopId/displayCount.</summary>
    public static void Initialize()
    {
        // Only the first caller gets past here, so a Capture racing startup cannot restore the
        // breadcrumb twice.
        if (Interlocked.Exchange(ref _initialized, 1) != 0) return;
        try { Directory.CreateDirectory(CrashDir); } catch { }
        try
        {
            if (File.Exists(BreadcrumbPath))
            {
                // A missing, malformed or wrongly typed breadcrumb leaves the fields as they were;
                // any exception is swallowed below.
                using var doc = JsonDocument.Parse(File.ReadAllText(BreadcrumbPath));
                var root = doc.RootElement;
                if (root.TryGetProperty("loopId", out var loop) && loop.ValueKind == JsonValueKind.String)
                    _loopId = loop.GetString();
                if (root.TryGetProperty("displayCount", out var dc) && dc.TryGetInt32(out var count))
                    _displayCount = count;
            }
        }
        catch { }
    }

    /// <summary>
    /// Minted lazily and persisted, so every report from this install carries the same id across
    /// launches.
    /// </summary>
    static string InstallId
    {
        get
        {
            var id = Preferences.Get("crash_install_id");
            if (!string.IsNullOrEmpty(id)) return id!;
            id = Guid.NewGuid().ToString("N");
            Preferences.Set("crash_install_id", id);
            return id;
        }
    }

    /// <summary>Persist the in-flight loop's identity (sync, once per loop at PlaybackStart).</summary>
    public static void RecordBreadcrumb(string loopId, int displayCount)
    {
        _loopId = loopId;
        _displayCount = displayCount;
        // Written synchronously, so the identity is on disk before playback can fail. A failed
        // write only loses attribution.
        try { File.WriteAllText(BreadcrumbPath, JsonSerializer.Serialize(new { loopId, displayCount })); }
        catch { }
    }

    /// <summary>Called on the clean shutdown path: no crash captured after this is
    /// recorded, so Shutdown's own unwind exceptions can't leak a false
    /// "previous run crashed" report. Real faults before shutdown begins still count.</summary>
    public static void NoteShutdown()
    {
        _shuttingDown = true;
    }

    /// <summary>Build and persist a pending crash report. Never throws, never network.
    /// Called synchronously from fault handlers before the process can die.</summary>
    public static void Capture(Exception ex)
    {
        try
        {
            if (_shuttingDown) return;  // clean exit: Shutdown()'s unwind isn't a fault
            // Capture can fire before startup calls Initialize. A crash that early still picks up
            // the previous run's breadcrumb.
            if (Volatile.Read(ref _initialized) == 0) Initialize();

            var (appVersion, build) = CloudFunctions.AppVersionInfo();
            var exceptionType = ex.GetType().FullName ?? ex.GetType().Name;
            var crashedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var signature = ComputeSignature(exceptionType, ex.StackTrace);
            var stack = ex.ToString();  // Message + StackTrace + inner exceptions
            // Only oversized stacks pay for the per-character clamp. The result is at most 16,384
            // UTF-8 bytes.
            if (Encoding.UTF8.GetByteCount(stack) > MaxCallStackBytes) stack = ClampUtf8(stack, MaxCallStackBytes);

            var payload = new Dictionary<string, object?>
            {
                ["installId"] = InstallId,
                ["platform"] = "windows",
                ["appVersion"] = appVersion,
                ["build"] = build,
                ["os"] = "Windows",
                ["osVersion"] = CloudFunctions.WindowsOsVersion(),
                ["hwModel"] = HardwareModel(),
                ["signature"] = signature,
                ["exceptionType"] = exceptionType,
                ["terminationReason"] = null,                 // managed faults carry none
                ["loopId"] = _loopId,
                ["displayCount"] = _displayCount,
                ["callStack"] = stack,
                ["crashedAt"] = crashedAt,
            };

            // The gate serializes concurrent faults, so pruning never overlaps another write. The
            // crashedAt_signature file name keeps two faults apart unless both match in the same
            // millisecond.
            lock (_writeGate)
            {
                Directory.CreateDirectory(CrashDir);
                File.WriteAllText(Path.Combine(CrashDir, $"{crashedAt}_{signature}.json"),
                    JsonSerializer.Serialize(payload));
                // Pruning right after the write keeps the store at 10 reports, dropping the oldest
                // first.
                PruneStore();
            }
        }
        catch { /* best effort — the app is already dying */ }
    }

    /// <summary>Fire-and-forget background upload of the pending reports. Silent on failure.</summary>
    public static void UploadPendingInBackground()
    {
        _ = Task.Run(async () =>
        {
            try
            {
                // Give the app a few seconds to get past sign-in before we ask for the token.
                await Task.Delay(TimeSpan.FromSeconds(8));
                await UploadPendingAsync();
            }
            catch { /* best effort */ }
        });
    }

    static async Task UploadPendingAsync()
    {
        Initialize();
        List<FileInfo> files;
        try
        {
            if (!Directory.Exists(CrashDir)) return;
            // Newest first: with at most 3 uploads per launch, recent faults go before older
            // backlog.
            files = new DirectoryInfo(CrashDir).GetFiles("*.json")
                .OrderByDescending(f => f.LastWriteTimeUtc) // newest first
                .ToList();
        }
        catch { return; }

        if (files.Count == 0) return;

        string? token;
        // A throwing or empty token lookup leaves every file in place, so nothing is lost while
        // signed out.
        try { token = await AuthManager.Shared.GetIdTokenAsync(); }
        catch { token = null; }
        if (string.IsNullOrEmpty(token)) return;              // unsigned-in: retry next launch

        var dedup = LoadDedup();
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var uploaded = 0;

        foreach (var file in files)
        {
            // At most 3 uploads per launch; the rest wait for later launches.
            if (uploaded >= MaxUploadsPerLaunch) break;

            string body, signature;
            try
            {
                body = File.ReadAllText(file.FullName);
                using var doc = JsonDocument.Parse(body);
                // A report without a signature gets "". It is always uploaded and never entered
                // into the dedup map.
                signature = doc.RootElement.TryGetProperty("signature", out var sig)
                    ? sig.GetString() ?? "" : "";
            }
            catch { TryDelete(file.FullName); continue; }     // corrupt — drop it

            // Local dedup: a signature already uploaded within the window is dropped.
            if (!string.IsNullOrEmpty(signature) && dedup.TryGetValue(signature, out var captured) &&
                now - captured < DedupWindowMs)
            {
                TryDelete(file.FullName);
                continue;
            }

            // A failed send stops the pass and keeps this file, so the next launch retries it in
            // the same order.
            if (!await TryUploadAsync(body, token)) break;    // stop the pass on first failure

            // The file is deleted only after a success status, so a crash mid-upload leaves the
            // report to resend.
            TryDelete(file.FullName);                         // upload-then-delete
            if (!string.IsNullOrEmpty(signature)) dedup[signature] = now;
            uploaded++;
        }

        // The map is saved even after an early break, so successes already made are remembered.
        SaveDedup(dedup);
    }

    static async Task<bool> TryUploadAsync(string json, string token)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, SubmitUrl);
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            req.Content = new StringContent(json, Encoding.UTF8, "application/json");
            using var resp = await Http.SendAsync(req);
            // Any non-2xx status or network fault reports false and the caller keeps the file.
            return resp.IsSuccessStatusCode;                  // 5xx / network → retry later
        }
        catch { return false; }
    }

    /// <summary>sha256-64 hex over exception type + up to 20 normalized stack frames
    /// (strips line/column noise) — so the same fault buckets identically
    /// across launches and machines.</summary>
    static string ComputeSignature(string exceptionType, string? stackTrace)
    {
        var basis = new StringBuilder(exceptionType);
        if (!string.IsNullOrEmpty(stackTrace))
        {
            var frames = 0;
            // Only the first 20 non-empty frames count, so deep recursion past that point buckets
            // together.
            foreach (var raw in stackTrace.Split('\n'))
            {
                if (frames >= 20) break;
                var frame = NormalizeFrame(raw);
                if (frame.Length == 0) continue;
                basis.Append('\n').Append(frame);
                frames++;
            }
        }
        var digest = System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(basis.ToString()));
        // The full SHA-256 as 64 lowercase hex characters; it is also used in the report file
        // name.
        return Convert.ToHexString(digest).ToLowerInvariant();
    }

    static string NormalizeFrame(string raw)
    {
        var frame = raw.Trim();
        // Frames are compared without the "at " prefix, source location or offset. Example: "at
        // A.B() in C:\x.cs:line 9" becomes "A.B()".
        if (frame.StartsWith("at ", StringComparison.Ordinal)) frame = frame[3..];
        var inIdx = frame.IndexOf(" in ", StringComparison.Ordinal);
        if (inIdx >= 0) frame = frame[..inIdx];               // " in <file>:line N" noise
        var offsetIdx = frame.IndexOf(" + 0x", StringComparison.Ordinal);
        if (offsetIdx >= 0) frame = frame[..offsetIdx];       // IL offset noise
        return frame.Trim();
    }

    static string ClampUtf8(string s, int maxBytes)
    {
        var sb = new StringBuilder();
        var used = 0;
        // One buffer for the whole loop: a stackalloc inside it would grow the stack per char.
        Span<char> buf = stackalloc char[1];
        foreach (var c in s)
        {
            // Counts bytes per char. A surrogate pair is split into two lone halves, and each is
            // counted alone.
            buf[0] = c;
            var n = Encoding.UTF8.GetByteCount(buf);
            if (used + n > maxBytes) break;
            sb.Append(c);
            used += n;
        }
        return sb.ToString();
    }

    /// <summary>Best-effort computer manufacturer + model (e.g. "Dell Latitude 5420"),
    /// read once via the WMI Win32_ComputerSystem class. Falls back to "unknown".</summary>
    static string HardwareModel()
    {
        // The WMI query runs only until a value is cached; "unknown" is cached too.
        if (_hwModel != null) return _hwModel;
        try
        {
            using var searcher = new System.Management.ManagementObjectSearcher(
                "SELECT Manufacturer, Model FROM Win32_ComputerSystem");
            foreach (var obj in searcher.Get())
            {
                var mfr = (obj["Manufacturer"] as string)?.Trim() ?? "";
                var model = (obj["Model"] as string)?.Trim() ?? "";
                // Empty parts are skipped, so a missing manufacturer gives "Model" rather than "
                // Model".
                var combined = string.Join(" ", new[] { mfr, model }.Where(s => s.Length > 0));
                _hwModel = string.IsNullOrWhiteSpace(combined) ? "unknown" : combined;
                return _hwModel;
            }
        }
        catch { /* WMI unavailable — fall through */ }
        _hwModel = "unknown";
        return _hwModel;
    }

    static void PruneStore()
    {
        try
        {
            var files = new DirectoryInfo(CrashDir).GetFiles("*.json")
                .OrderByDescending(f => f.LastWriteTimeUtc).ToList();
            // Keeps the 10 newest reports by write time and deletes from the 11th onward.
            for (var i = MaxPendingReports; i < files.Count; i++)
                TryDelete(files[i].FullName);
        }
        catch { }
    }

    static Dictionary<string, long> LoadDedup()
    {
        try
        {
            if (File.Exists(DedupPath))
            {
                var d = JsonSerializer.Deserialize<Dictionary<string, long>>(File.ReadAllText(DedupPath));
                if (d != null) return d;
            }
        }
        catch { }
        return new Dictionary<string, long>();
    }

    static void SaveDedup(Dictionary<string, long> d)
    {
        try
        {
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // Entries older than the window are dropped on save, so the map only holds signatures
            // from the last 7 days.
            var pruned = d.Where(kv => now - kv.Value < DedupWindowMs).ToDictionary(kv => kv.Key, kv => kv.Value);
            File.WriteAllText(DedupPath, JsonSerializer.Serialize(pruned));
        }
        catch { }
    }

    static void TryDelete(string path) { try { File.Delete(path); } catch { } }

    static readonly object _writeGate = new();
}
