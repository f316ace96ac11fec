using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using DORDEDOR.Auth;
using DORDEDOR.Engine;
using DORDEDOR.Media;
using DORDEDOR.Models;
using DORDEDOR.Services;
using DORDEDOR.Utilities;

namespace DORDEDOR.Cache;

public class CacheManager
{
    public static readonly CacheManager Shared = new CacheManager();

    private static readonly HttpClient Http = new HttpClient();
    private static readonly TimeSpan IdleReadTimeout = TimeSpan.FromSeconds(30);

    private readonly string _cacheDir;
    private readonly string _tmpDir;
    private readonly string _currentLoopFile;
    private readonly string _versionsFile;
    private const int MaxCachedLoops = 20;

    private Dictionary<string, CacheEntry> _cacheVersions;
    private string? _currentUid;
    private readonly DecryptedTempRegistry _temps;
    /// <summary>
    /// Three attempts in all, with waits of 1 s and then 2 s between them.
    /// </summary>
    private const int MaxDownloadAttempts = 3;

    public const string DownloadServiceUnavailableMessage =
        "Downloads are temporarily unavailable on our end. Please try again later.";

    public const string EntitlementRefusedMessage =
        "This live wallpaper needs an active subscription or a purchase on this account.";

    public const string SignedOutMessage = "Sign in to download this live wallpaper.";

    public event Action<string, double>? ProgressChanged;
    public event Action<string>? DownloadCompleted;

    public event Action? Changed;

    private readonly ConcurrentDictionary<string, Lazy<Task>> _inFlightDownloads = new();

    private CacheManager()
    {
        string appDataDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "DORDEDOR");

        _cacheDir = Path.Combine(appDataDir, "cache");
        _tmpDir = Path.Combine(appDataDir, "tmp");
        _currentLoopFile = Path.Combine(appDataDir, "current-loop-path.txt");
        _versionsFile = Path.Combine(_cacheDir, "cache-versions.json");

        Directory.CreateDirectory(_cacheDir);
        Directory.CreateDirectory(_tmpDir);

        _temps = new DecryptedTempRegistry(_tmpDir);
        _cacheVersions = LoadVersions();
        // Read when Shared is first touched. SetUser and ClearUser replace it later.
        _currentUid = AuthManager.Shared.Uid;

        CleanupTempFiles();
        MigrateOldFormatFiles();
    }

    public void SetUser(string uid)
    {
        // Affects the derived key and the ownership check in IsCached for later calls only. Files
        // already on disk are left as they are.
        _currentUid = uid;
    }

    public void ClearUser()
    {
        _currentUid = null;
    }

    // ── Cleanup stale temp files ──────────────────────────

    private void CleanupTempFiles()
    {
        try
        {
            // This runs before any download starts, so partial downloads from an earlier run never
            // resume. Every decrypted .mp4 in tmp is removed, including playback copies left by
            // the last session.
            foreach (string f in Directory.GetFiles(_cacheDir, "*.download"))
            {
                try { File.Delete(f); } catch { }
            }

            // Stray write halves from a swap that died mid-rename.
            foreach (string f in Directory.GetFiles(_cacheDir, "*.enc.new"))
            {
                try { File.Delete(f); } catch { }
            }

            foreach (string f in Directory.GetFiles(_tmpDir, "*.part"))
            {
                try { File.Delete(f); } catch { }
            }

            foreach (string f in Directory.GetFiles(_tmpDir, "*.download"))
            {
                try { File.Delete(f); } catch { }
            }

            foreach (string f in Directory.GetFiles(_tmpDir, "*.mp4.tmp"))
            {
                try { File.Delete(f); } catch { }
            }

            foreach (string f in Directory.GetFiles(_tmpDir, "*.mp4"))
            {
                try { File.Delete(f); } catch { }
            }
        }
        catch { /* Non-fatal */ }
    }

    // ── Migration from old format ────────────────────────

    private void MigrateOldFormatFiles()
    {
        bool versionsChanged = false;

        try
        {
            if (_currentUid != null)
            {
                // Ensure device UUID exists
                DeviceHelper.GetOrCreateDeviceUUID();
            }

            // Without a signed-in user nothing is encrypted, yet each plaintext file is still
            // deleted and its version entry dropped.
            foreach (string oldFile in Directory.GetFiles(_cacheDir, "*.mp4"))
            {
                string name = Path.GetFileNameWithoutExtension(oldFile);
                string encFile = Path.Combine(_cacheDir, name + ".enc");

                // Try migration if UID is available
                try
                {
                    if (_currentUid != null)
                    {
                        byte[] key = DerivedKey();
                        Crypto.EncryptFileChunked(oldFile, encFile, key);
                    }
                }
                catch
                {
                    // Drop a half-written .enc; the legacy file is still removed below.
                    try { File.Delete(encFile); } catch { }
                }

                // Always remove plaintext legacy file from non-tmp cache.
                try { File.Delete(oldFile); } catch { }

                // If migration failed (no .enc produced), remove orphaned version entry
                if (!File.Exists(encFile))
                {
                    _cacheVersions.Remove(name);
                    versionsChanged = true;
                }
            }
        }
        catch { /* Non-fatal */ }

        // Purge legacy unchunked .enc files (from older app versions) that
        // cannot be decrypted by the chunked pipeline.
        try
        {
            foreach (string encFile in Directory.GetFiles(_cacheDir, "*.enc"))
            {
                if (Crypto.IsChunkedFormat(encFile)) continue;

                string name = Path.GetFileNameWithoutExtension(encFile);
                try { File.Delete(encFile); } catch { }
                _cacheVersions.Remove(name);
                versionsChanged = true;
            }
        }
        catch { }

        if (versionsChanged) SaveVersions();
    }

    // ── Cache queries ────────────────────────────────────

    public bool IsCached(string loopId)
    {
        // Engine-render edits count as cached once their look has been materialized.
        if (LoopEditLibrary.IsEngineEditId(loopId))
            return LoopEditLibrary.Shared.IsMaterialized(LoopEditLibrary.EditIdFrom(loopId));

        string encPath = Path.Combine(_cacheDir, loopId + ".enc");
        if (!File.Exists(encPath)) return false;

        // Also verify the cached entry belongs to the current user
        if (_cacheVersions.TryGetValue(loopId, out var info))
        {
            // Entries with no recorded Uid, such as those converted from the plain int map, count
            // as cached for any user, as do ids with no entry at all.
            if (info.Uid != null && info.Uid != _currentUid) return false;
        }

        return true;
    }

    // Each entry records the variant it was encoded at; a display that needs a wider
    // variant re-fetches instead of upscaling the cached copy.
    public static int VariantRank(string variant) => variant switch
    {
        "1080" => 1,
        "1440" => 2,
        _ => 3, // master, or any unrecognised variant, counts as fully capable
    };

    // Entries with no recorded variant rank as the master and never trigger a re-fetch.
    public bool NeedsVariantUpgrade(string loopId, string wantedVariant)
    {
        if (LoopEditLibrary.IsEngineEditId(loopId)) return false;

        // For example, an entry recorded at "1080" (rank 1) asked for "1440" (rank 2) needs an
        // upgrade. An id absent from the map never does.
        return _cacheVersions.TryGetValue(loopId, out var info)
               && VariantRank(info.Variant) < VariantRank(wantedVariant);
    }

    // Maps a probed video height to the variant it was encoded at; heights above the
    // 1440 variant (or none at all) record no variant.
    public static string? TierForHeight(int height) => height switch
    {
        <= 0 => null,
        <= 1200 => "1080",
        <= 1600 => "1440",
        _ => null,
    };

    /// <summary>
    /// False for ids with no entry, so only recorded entries still lacking the probed flag are
    /// probed.
    /// </summary>
    public bool NeedsVariantProbe(string loopId) =>
        !LoopEditLibrary.IsEngineEditId(loopId)
        && _cacheVersions.TryGetValue(loopId, out var info) && !info.Probed;

    public async Task EnsureVariantRecordedAsync(string loopId)
    {
        if (!NeedsVariantProbe(loopId) || !IsCached(loopId)) return;

        string? path = null;
        try
        {
            path = await DecryptForPlaybackAsync(loopId);
            var info = await LookRenderer.ProbeAsync(path);
            // A zero height leaves the entry unprobed, so the next call probes again.
            if (info.Height <= 0) return;

            // Re-read: a metadata refresh may have replaced the entry (clearing this pass)
            // while the probe ran, and that newer answer must not be overwritten.
            if (_cacheVersions.TryGetValue(loopId, out var current) && !current.Probed)
            {
                _cacheVersions[loopId] = current with
                {
                    Variant = TierForHeight(info.Height),
                    Probed = true,
                };
                SaveVersions();
            }
        }
        catch
        {
            // Unreadable copy: leave it unprobed and upgradable so a fresh download replaces it.
        }
        finally
        {
            CleanupDecryptedFile(path);
        }
    }

    // Cached AND at a variant good enough for the largest display, so a copy from a
    // lower variant gets re-downloaded before assignment.
    public bool IsCachedAtDisplayResolution(string loopId)
    {
        if (!IsCached(loopId)) return false;
        if (LoopEditLibrary.IsEngineEditId(loopId)) return true; // engine renders to display resolution on demand.
        var loop = LoopCatalog.Shared.LoopById(loopId);
        if (loop is null) return true; // unknown item can't be compared
        string want = loop.VariantForLargestDisplay(DisplayInfo.MaxPixelHeight());
        return !NeedsVariantUpgrade(loopId, want);
    }

    // ── Decrypted temp file management ───────────────────

    public string DecryptForPlayback(string loopId)
    {
        if (LoopEditLibrary.IsEngineEditId(loopId))
            return LoopEditLibrary.Shared.DecryptForPlayback(LoopEditLibrary.EditIdFrom(loopId));

        string encPath = Path.Combine(_cacheDir, loopId + ".enc");
        if (!File.Exists(encPath))
            throw new FileNotFoundException("Cached file not found for loop: " + loopId);

        var fi = new FileInfo(encPath);
        // Length and last write time change when the .enc is replaced, so the fingerprint then
        // differs from the one an existing shared temp was decrypted from.
        string fingerprint = $"{fi.Length}:{fi.LastWriteTimeUtc.Ticks}";

        byte[] key = DerivedKey();
        return _temps.Acquire(loopId, fingerprint,
            dest => Crypto.DecryptFileChunked(encPath, dest, key));
    }

    public Task<string> DecryptForPlaybackAsync(string loopId)
    {
        // Decryption runs on the thread pool so a UI caller is not blocked while the file is
        // written.
        return Task.Run(() => DecryptForPlayback(loopId));
    }

    public void CleanupDecryptedFile(string? path)
    {
        if (path == null) return;
        // A path the registry owns is handed back to it. Any other path is deleted directly.
        if (_temps.Release(path)) return;

        try
        {
            if (File.Exists(path)) File.Delete(path);
        }
        catch { }
    }

    public int SharedTempCount => _temps.Count;

    // ── Download ─────────────────────────────────────────

    public Task DownloadAsync(string loopId, string originalFilename)
        => DownloadAsync(loopId, originalFilename, version: 1, directUrl: null);

    /// <summary>
    /// Keyed by id alone: while a download runs, a later caller's version, URL and variant are
    /// ignored and it receives the running task.
    /// </summary>
    public Task DownloadAsync(string loopId, string originalFilename, int version, string? directUrl = null, string? variant = null)
    {
        // Single flight per video: several callers can reach for the same fetch within
        // moments of each other, and a second writer racing the first corrupts its
        // stream. Later callers share the running download. GetOrAdd may build an entry for
        // each racing caller but keeps one, and only the kept Lazy starts the download.
        var entry = _inFlightDownloads.GetOrAdd(loopId, id =>
            new Lazy<Task>(() => DownloadCoreAsync(id, originalFilename, version, directUrl, variant)));
        var task = entry.Value;

        // Runs on completion, fault or cancellation alike, and removes only this entry, never a
        // later download's.
        task.ContinueWith(
            _ => _inFlightDownloads.TryRemove(new KeyValuePair<string, Lazy<Task>>(loopId, entry)),
            TaskScheduler.Default);

        return task;
    }

    private async Task DownloadCoreAsync(string loopId, string originalFilename, int version, string? directUrl, string? variant)
    {
        // Only a copy already cached for the current user counts as an upgrade. Its failures are
        // logged and swallowed, so the caller sees success and the old copy stays, while a first
        // download's failure propagates.
        bool isUpgrade = IsCached(loopId)
                         && File.Exists(Path.Combine(_cacheDir, loopId + ".enc"));

        try
        {
            // A .mp4.download from a crashed run is a decrypted intermediate too:
            // guard it so the startup sweep can't orphan it as a plaintext copy.
            await PlaintextGuard.RunAsync(
                Path.Combine(_tmpDir, loopId + ".mp4.download"),
                () => DownloadAttemptsAsync(loopId, originalFilename, version, directUrl, variant));
        }
        catch (Exception ex) when (isUpgrade)
        {
            StartupDiagnostics.Trace($"[cache] variant upgrade for {loopId} " +
                                     $"(-> {variant ?? "master"}) failed, keeping existing copy: " +
                                     $"{ex.GetType().Name}: {ex.Message}");
        }
    }

    private async Task DownloadAttemptsAsync(string loopId, string originalFilename, int version, string? directUrl, string? variant)
    {
        // ── Decrypt-ready download: write DECRYPTED MP4 to .tmp/ ──
        string tmpDownloadPath = Path.Combine(_tmpDir, loopId + ".mp4.download");
        string encPath = Path.Combine(_cacheDir, loopId + ".enc");

        // Any partial left from before is discarded first, so resuming happens only between
        // attempts of this call, never across calls.
        try { if (File.Exists(tmpDownloadPath)) File.Delete(tmpDownloadPath); } catch { }

        // Throws before any network request when no user is signed in. The key is derived once and
        // used for the whole download.
        byte[] key = DerivedKey();

        // ETag of the in-progress blob: Range resumes are conditioned on it, so a replaced
        // object at the same path restarts the transfer instead of splicing two bodies.
        string? validator = null;
        Exception? lastFailure = null;
        var source = new DownloadSource(directUrl, variant,
            v => CloudFunctions.DownloadTokenAsync(loopId, v));

        for (int attempt = 1; attempt <= MaxDownloadAttempts; attempt++)
        {
            Uri downloadUrl;
            try
            {
                string wanted = source.Variant;
                downloadUrl = await source.ResolveAsync();

                // The source fell back to another variant: the partial body belongs to the
                // old one, so the resume that follows must restart, not append.
                if (source.Variant != wanted)
                {
                    try { File.Delete(tmpDownloadPath); } catch { }
                    validator = null;
                    StartupDiagnostics.Trace($"[cache] no {wanted} link for free loop {loopId}, " +
                                             "using the permanent URL");
                }
            }
            catch (Exception ex)
            {
                StartupDiagnostics.Trace($"[cache] downloadToken failed for {loopId} " +
                                         $"variant={variant ?? "master"} attempt={attempt}: " +
                                         $"{ex.GetType().Name}: {ex.Message}");
                // Token failures are not retried: the rethrow leaves the attempt loop at once. The
                // entitlement refresh is started without being awaited.
                if (ex is CloudFunctionsHttpException http && http.IsEntitlementRefusal)
                    EntitlementManager.Shared.RefreshAsync();
                throw;
            }

            long resumeFrom = 0;
            try
            {
                var partial = new FileInfo(tmpDownloadPath);
                if (partial.Exists) resumeFrom = partial.Length;
            }
            catch { resumeFrom = 0; }

            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, downloadUrl);
                if (resumeFrom > 0)
                {
                    // If the partial file's ETag no longer matches the blob, the server will
                    // reply 200 with the whole object and the detection below restarts us.
                    req.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(resumeFrom, null);
                    if (validator != null)
                        req.Headers.TryAddWithoutValidation("If-Range", validator);
                }

                using var cts = new CancellationTokenSource(IdleReadTimeout);
                using var resp = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cts.Token);

                if (resp.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
                {
                    // Nothing to resume: the partial file is as large as the blob already.
                    // Drop it and let the next attempt fetch from scratch.
                    try { File.Delete(tmpDownloadPath); } catch { }
                    lastFailure = new IOException("Range not satisfiable; restarting download.");
                    // A 416 uses up an attempt without the backoff delay. If it was the last
                    // attempt, the IOException leads to the connection message.
                    continue;
                }

                // EnsureSuccessStatusCode sets StatusCode on the HttpRequestException it throws,
                // which is what selects the service message once attempts run out.
                resp.EnsureSuccessStatusCode();

                // The validator comes from the first successful response only and is kept for
                // later attempts. Without an ETag, the Last-Modified date in RFC 1123 form serves
                // instead, which If-Range also accepts.
                if (validator == null)
                    validator = resp.Headers.ETag?.Tag
                                ?? resp.Content.Headers.LastModified?.ToString("R");

                // Only a 206 appends to the partial file. A 200 carries the whole object, so the
                // count restarts at zero and FileMode.Create truncates the partial.
                bool appending = resp.StatusCode == HttpStatusCode.PartialContent;
                if (!appending) resumeFrom = 0;
                long contentLength = resp.Content.Headers.ContentLength ?? -1;
                // Content-Length on a 206 counts only the remaining bytes, so the total adds the
                // resumed length back. For example, 1,000,000 bytes on disk plus a Content-Length
                // of 4,000,000 gives 5,000,000, and progress starts at 0.2.
                long total = contentLength >= 0 ? contentLength + resumeFrom : -1;

                await using (var stream = await resp.Content.ReadAsStreamAsync(cts.Token))
                await using (var file = new FileStream(tmpDownloadPath,
                        appending ? FileMode.Append : FileMode.Create,
                        FileAccess.Write, FileShare.None, 81920, useAsync: true))
                {
                    var buffer = new byte[81920];
                    long downloaded = resumeFrom;

                    // Manual copy: each read carries a fresh idle deadline, so a server that
                    // sends headers and then stalls fails here instead of hanging the download
                    // forever. A slow peer keeps resetting the clock as long as it moves data
                    // within each window.
                    while (true)
                    {
                        // Rearming before every read turns the one token into a per-read idle
                        // deadline. The same token also bounds the wait for the response headers.
                        cts.CancelAfter(IdleReadTimeout);
                        int read = await stream.ReadAsync(buffer, cts.Token);
                        if (read <= 0) break;

                        // The idle deadline applies only to network reads, so a slow disk write is
                        // never cut off partway through a chunk.
                        await file.WriteAsync(buffer.AsMemory(0, read), CancellationToken.None);
                        downloaded += read;

                        // With no Content-Length the total is -1 and no progress is reported for
                        // this attempt.
                        if (total > 0)
                        {
                            double progress = (double)downloaded / total;
                            ProgressChanged?.Invoke(loopId, progress);
                        }
                    }
                }

                // ── Validate the payload before committing it ────
                // A proxy or captive portal answering 200 with an HTML body would
                // otherwise be encrypted and played as a broken video. A bad payload
                // is deleted and counts as a retryable failure.
                ValidateMp4Payload(tmpDownloadPath, loopId);

                // ── Enforce 20-loop LRU limit BEFORE writing ─────
                EnforceLimit(loopId);

                // ── Encrypt the decrypted download into .enc ─────
                await Task.Run(() => Crypto.EncryptFileReplacing(tmpDownloadPath, encPath, key));

                // The variant is known from the download itself, so the entry is marked probed and
                // never needs a later probe.
                _cacheVersions[loopId] = new CacheEntry(version, _currentUid, source.Variant, Probed: true);
                SaveVersions();

                DownloadCompleted?.Invoke(loopId);
                return;
            }
            catch (Exception ex) when (IsRetryableDownloadFailure(ex))
            {
                // Keep the partial file: the next attempt resumes from its length.
                lastFailure = ex;
                StartupDiagnostics.Trace($"[cache] download '{loopId}' attempt {attempt}/{MaxDownloadAttempts} failed " +
                                         $"at {resumeFrom} bytes: {ex.GetType().Name}: {ex.Message}");

                // No wait follows the final attempt.
                if (attempt == MaxDownloadAttempts) break;
                await Task.Delay(TimeSpan.FromSeconds(attempt));
            }
        }

        // Out of attempts: an HTTP status from the host means the service is at fault,
        // anything else points at the connection.
        throw new DownloadUnavailableException(
            lastFailure is HttpRequestException { StatusCode: not null }
                ? DownloadServiceUnavailableMessage
                : "Couldn't finish downloading this live wallpaper. Check your connection and try again.",
            lastFailure);
    }

    // Transport-level failures and bad payloads that a few seconds of backoff and a
    // fresh attempt can plausibly cure.
    private static bool IsRetryableDownloadFailure(Exception ex) => ex is
        IOException or
        HttpRequestException or
        SocketException or
        OperationCanceledException or
        InvalidDataException; // include corrupt-payload failure as retryable


    /// <summary>
    /// The user-facing message for a download failure, in one place so every surface says
    /// the same thing instead of printing <c>ex.Message</c> raw.
    /// </summary>
    public static string DescribeDownloadError(Exception ex)
    {
        switch (ex)
        {
            // Already phrased for the user.
            case DownloadUnavailableException:
            case CloudFunctionsUnavailableException:
            case InvalidDataException: // corrupt/short download
            case DeviceKeyUnavailableException:
                return ex.Message;

            case CloudFunctionsHttpException http when http.StatusCode == 401:
                return SignedOutMessage;

            case CloudFunctionsHttpException http when http.StatusCode == 403:
                return EntitlementRefusedMessage;

            case DORDEDOR.Auth.SessionEndedException:
                // The session has ended: signing in again is the remedy.
                return SignedOutMessage;

            default:
                // Unanticipated failure: record the type and message in the diagnostics
                // trace; nothing technical is added to the visible line.
                StartupDiagnostics.Trace(
                    $"[cache] unexpected download failure: {ex.GetType().FullName}: {ex.Message}");
                return "Couldn't download this live wallpaper. Check your connection and try again.";
        }
    }

    // A downloaded payload has to be a plausible video before it is kept. Anything
    // that fails the check is deleted and reported as invalid data, so the retry
    // fetches from scratch.
    private static void ValidateMp4Payload(string path, string loopId)
    {
        bool valid = false;
        try
        {
            var info = new FileInfo(path);
            // Anything under 64 KiB (65,536 bytes) is rejected before the header is read.
            valid = info.Exists && info.Length >= 64 * 1024 && HasFtypBox(path);
        }
        catch
        {
        }

        if (valid) return;

        try { File.Delete(path); } catch { }
        throw new InvalidDataException(
            $"Downloaded file for '{loopId}' is not a valid video. Please try again.");
    }

    private static bool HasFtypBox(string path)
    {
        Span<byte> header = stackalloc byte[8];
        using var fs = File.OpenRead(path);
        if (fs.Read(header) < header.Length) return false;

        // Bytes 4..7 must spell "ftyp"; bytes 0..3 are the (arbitrary) box size.
        return header[4] == 0x66 && header[5] == 0x74 && header[6] == 0x79 && header[7] == 0x70;
    }

    // ── Current loop path files ──────────────────────────

    public void WriteCurrentLoopPath(string filePath)
    {
        if (IsUncPath(filePath)) throw new ArgumentException("UNC paths are not allowed.", nameof(filePath));
        File.WriteAllText(_currentLoopFile, filePath);
    }

    public string? ReadCurrentLoopPath()
    {
        if (!File.Exists(_currentLoopFile)) return null;
        // Surrounding whitespace is trimmed, and a blank file reads as null.
        string p = File.ReadAllText(_currentLoopFile).Trim();
        return string.IsNullOrEmpty(p) ? null : p;
    }

    public void WriteScreensaverLoopPath(string filePath)
    {
        if (IsUncPath(filePath)) throw new ArgumentException("UNC paths are not allowed.", nameof(filePath));
        string appDataDir = Path.GetDirectoryName(_currentLoopFile)!;
        string path = Path.Combine(appDataDir, "screensaver-loop-path.txt");
        File.WriteAllText(path, filePath);
    }

    public string? ReadScreensaverLoopId()
    {
        string appDataDir = Path.GetDirectoryName(_currentLoopFile)!;
        string path = Path.Combine(appDataDir, "screensaver-loop-path.txt");
        if (!File.Exists(path)) return null;
        string p = File.ReadAllText(path).Trim();
        if (string.IsNullOrEmpty(p)) return null;
        // Return just the loop ID (filename without extension).
        return Path.GetFileNameWithoutExtension(p);
    }

    // ── Reconciliation ───────────────────────────────────

    public void Reconcile(IReadOnlyList<Loop> activeLoops)
    {
        try
        {
            // Duplicate ids make ToDictionary throw. The catch below then logs the failure and
            // leaves every file in place.
            var activeIds = activeLoops.ToDictionary(l => l.Id, l => l.Version);
            string[] cacheFiles = Directory.GetFiles(_cacheDir, "*.enc");

            foreach (string file in cacheFiles)
            {
                string loopId = Path.GetFileNameWithoutExtension(file);

                if (!activeIds.TryGetValue(loopId, out int version))
                { Evict(loopId); continue; }

                // A file with no version entry is kept whatever the catalog version.
                if (_cacheVersions.TryGetValue(loopId, out var info) && info.Version != version)
                    Evict(loopId);
            }
        }
        catch (Exception ex) { Console.Error.WriteLine("[CacheManager] Reconcile failed: " + ex.Message); }
    }

    public void Evict(string loopId)
    {
        string encFile = Path.Combine(_cacheDir, loopId + ".enc");
        if (File.Exists(encFile)) File.Delete(encFile);
        if (_cacheVersions.Remove(loopId)) SaveVersions();
        // Raised even when no file or entry existed for the id.
        Changed?.Invoke();
    }

    // ── Cache versions persistence ───────────────────────

    private Dictionary<string, CacheEntry> LoadVersions()
    {
        if (!File.Exists(_versionsFile)) return new();
        try
        {
            string json = File.ReadAllText(_versionsFile);
            Dictionary<string, CacheEntry>? map = null;
            // The old format's plain numbers don't read as entries, so that throw falls through to
            // the migration below.
            try { map = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, CacheEntry>>(json); }
            catch (System.Text.Json.JsonException) { }
            if (map != null) return map;

            // Migrate old format (plain int map).
            var oldMap = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, int>>(json);
            if (oldMap != null)
                return oldMap.ToDictionary(kv => kv.Key, kv => new CacheEntry(kv.Value, null));
        }
        catch { }
        return new();
    }

    private void SaveVersions()
    {
        try
        {
            string json = System.Text.Json.JsonSerializer.Serialize(_cacheVersions);
            File.WriteAllText(_versionsFile, json);
        }
        catch { }
    }

    private void EnforceLimit(string incomingLoopId)
    {
        // Videos assigned to any display, the inherited default and the one being written are
        // never evicted. The id comparison ignores case.
        var protectedIds = new HashSet<string>(DORDEDOR.Engine.DisplayAssignments.Shared.All.Values, StringComparer.OrdinalIgnoreCase) { incomingLoopId };
        string inherited = DORDEDOR.Engine.DisplayAssignments.Shared.InheritedDefault;
        if (!string.IsNullOrEmpty(inherited)) protectedIds.Add(inherited);

        string[] encFiles = Directory.GetFiles(_cacheDir, "*.enc");
        // Least recently used is judged by the file system's last access time of each .enc file.
        var deletable = encFiles
            .Where(f => !protectedIds.Contains(Path.GetFileNameWithoutExtension(f)))
            .OrderBy(f => new FileInfo(f).LastAccessTime)
            .ToList();

        int others = encFiles.Count(f => !string.Equals(Path.GetFileNameWithoutExtension(f), incomingLoopId, StringComparison.OrdinalIgnoreCase));
        bool changed = false;
        // Others leaves out the incoming id, so evicting until fewer than 20 remain makes room for
        // it. For example, 20 others plus an incoming id evicts one, ending at 19 plus the
        // incoming copy. Protected ids are never candidates, so when every other file is protected
        // the loop stops early and the store can hold more than 20.
        while (others >= MaxCachedLoops && deletable.Count > 0)
        {
            string oldest = deletable[0];
            // A file that cannot be deleted ends eviction for this pass instead of being skipped,
            // so the count can stay above the limit until a later download.
            try { File.Delete(oldest); } catch { break; }
            deletable.RemoveAt(0);
            others--;
            if (_cacheVersions.Remove(Path.GetFileNameWithoutExtension(oldest))) changed = true;
        }
        if (changed) SaveVersions();
    }

    // ── Derived key from user ID + device UUID ────────────

    private byte[] DerivedKey()
    {
        // The uid is an input to the key, so after SetUser, files are read with a key built from
        // the new uid.
        if (_currentUid is null)
            throw new InvalidOperationException("Cannot derive encryption key: no user signed in.");

        string deviceUuid = DeviceHelper.GetOrCreateDeviceUUID();
        return Crypto.DeriveKey(_currentUid, deviceUuid);
    }

    // ── Helpers ──────────────────────────────────────────

    private static bool IsUncPath(string path) =>
        path.StartsWith("\\\\") || path.StartsWith("//");
}
