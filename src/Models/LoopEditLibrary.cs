using System.IO;
using System.Text.Json;
using DORDEDOR.Auth;
using DORDEDOR.Cache;
using DORDEDOR.Media;
using DORDEDOR.Services;

namespace DORDEDOR.Models;

/// <summary>
/// The user's loop edits and their local materializations. The cloud holds
/// only the <em>recipes</em>; the rendered bytes live encrypted under
/// AppData, in a folder per account. Local bytes are deleted only when a
/// recipe itself goes away or the account is cleared.
///
/// An edit is addressed by a <see cref="EngineIdPrefix">synthetic engine id</see>
/// so it can travel the same id-keyed paths as a normal loop.
/// </summary>
public class LoopEditLibrary
{
    /// <summary>
    /// Process-wide instance; its constructor touches AppData and reads the index of whichever
    /// account is signed in at first use.
    /// </summary>
    public static readonly LoopEditLibrary Shared = new();

    /// <summary>Synthetic engine-id prefix for edits.</summary>
    public const string EngineIdPrefix = "edit:";

    public static bool IsEngineEditId(string id) => id.StartsWith(EngineIdPrefix, StringComparison.Ordinal);
    public static string EngineIdFor(string editId) => EngineIdPrefix + editId;
    /// <summary>
    /// Precondition: engineId carries the prefix (check with IsEngineEditId first); an id shorter
    /// than the prefix throws.
    /// </summary>
    public static string EditIdFrom(string engineId) => engineId[EngineIdPrefix.Length..];

    private readonly object _gate = new();
    private Dictionary<string, LoopEdit> _recipes = new();
    public event Action? Changed;
    /// <summary>
    /// Forwards subscriptions straight to the render tracker, so handlers receive the edit id of
    /// each render whose state moves.
    /// </summary>
    public event Action<string>? RenderChanged
    {
        add => _renders.Changed += value;
        remove => _renders.Changed -= value;
    }

    public EditRenderState RenderState(string editId) => _renders.State(editId);
    private readonly EditRenderTracker _renders = new();
    private readonly string _editsRoot;
    private readonly string _tmpDir;

    /// <summary>Source loops with a create in flight — at most ONE create per
    /// source at a time; a second one is rejected.</summary>
    private readonly HashSet<string> _renderingSourceIds = new();

    private LoopEditLibrary()
    {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        _editsRoot = Path.Combine(appData, "DORDEDOR", "edits");
        _tmpDir = Path.Combine(appData, "DORDEDOR", "tmp");
        Directory.CreateDirectory(_editsRoot);
        Directory.CreateDirectory(_tmpDir);
        // Sweeping before the index loads clears stale staged writes before any render can start a
        // new one.
        SweepStagedEncrypts();
        LoadIndex();
    }

    // A kill mid-encrypt can leave staged half-writes behind; at startup
    // they are swept across every uid folder.
    private void SweepStagedEncrypts()
    {
        try
        {
            foreach (var stale in Directory.GetFiles(_editsRoot, "*.enc.new", SearchOption.AllDirectories))
            {
                try { File.Delete(stale); }
                catch { /* in use — next run */ }
            }
        }
        catch { /* no root yet */ }
    }

    // ───────────────────────────── recipes ─────────────────────────────

    public IReadOnlyList<LoopEdit> Edits
    {
        get { lock (_gate) { return _recipes.Values.OrderByDescending(e => e.CreatedAtMillis).ToList(); } }
    }

    public LoopEdit? ById(string editId) { lock (_gate) return _recipes.TryGetValue(editId, out var e) ? e : null; }

    /// <summary>
    /// Checks only the current account's folder; with nobody signed in the path falls under
    /// "_nouser" and this is normally false.
    /// </summary>
    public bool IsMaterialized(string editId) => File.Exists(EncPath(editId));

    /// <summary>
    /// Pull the owner's recipes from the cloud and reconcile the local side:
    /// the index follows the cloud, local bytes of edits gone from the cloud
    /// are deleted, and every recipe lacking local bytes is rendered in turn.
    /// </summary>
    public async Task RefreshAsync()
    {
        // Without an account there is no key or folder, so the existing index is left untouched.
        if (!AuthManager.Shared.IsSignedIn) return;
        IReadOnlyList<CloudFunctions.LoopEditRecipe> recipes;
        try { recipes = await CloudFunctions.ListLoopEditsAsync(); }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"[LoopEditLibrary] recipe poll failed: {ex.Message}");
            return;
        }

        // ToDictionary throws on duplicate recipe ids, and that exception escapes the catch above.
        var fresh = recipes.ToDictionary(
            r => r.Id,
            r => { var (look, strength) = r.ResolveLook(); return new LoopEdit(r.Id, r.SourceLoopId, r.Speed, look.Id, strength, r.Name, r.CreatedAtMillis); });

        List<string> removed;
        lock (_gate)
        {
            // Ids present locally but missing from the cloud response; an empty cloud list removes
            // every local edit.
            removed = _recipes.Keys.Where(k => !fresh.ContainsKey(k)).ToList();
            _recipes = fresh;
        }
        foreach (var id in removed)
            try { File.Delete(EncPath(id)); } catch { }
        // Runs after the swap, against the index as it now stands (read under the lock), so a
        // create or delete that lands meanwhile is counted.
        EditStillCache.PruneToLiveEdits(Edits.Select(e => e.Id).ToList());

        SaveIndex();
        Changed?.Invoke();

        // Sequential: one render after another.
        foreach (var edit in Edits.Where(e => !IsMaterialized(e.Id)))
        {
            // A failed render is logged and skipped so the remaining recipes still render; the
            // next refresh tries it again.
            try { await MaterializeAsync(edit); }
            catch (Exception ex) { Console.Error.WriteLine($"[LoopEditLibrary] materialize '{edit.Id}' failed: {ex.Message}"); }
        }
    }

    /// <summary>
    /// Drop the in-memory index of this account's edits and wipe every
    /// still cache file.
    /// </summary>
    public void ClearUser()
    {
        // Encrypted renders and the on-disk index stay in place, keyed by uid, so signing back in
        // finds them again.
        lock (_gate) _recipes = new();
        EditStillCache.WipeAll();
        Changed?.Invoke();
    }

    // ───────────────────────────── create / delete ─────────────────────────────

    /// <summary>Create a recipe on the backend and materialize it locally.
    /// Progress reports 0..1 of the local render.</summary>
    public async Task<LoopEdit> CreateAsync(Loop source, double speed, string lookId, double strength, string name,
                                            IProgress<double>? progress = null)
    {
        lock (_gate)
        {
            // Add returns false for a duplicate source, so a second concurrent create is rejected
            // before any cloud call.
            if (!_renderingSourceIds.Add(source.Id))
                throw new InvalidOperationException($"An edit of '{source.Name}' is already rendering.");
        }
        try
        {
            var editId = await CloudFunctions.SaveLoopEditAsync(source.Id, speed, lookId, strength, name);
            var edit = new LoopEdit(editId, source.Id, speed, lookId, strength,
                                    name, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            // The recipe is indexed before the render starts, so a failed render leaves a saved,
            // unrendered edit for RefreshAsync to finish.
            lock (_gate) _recipes[editId] = edit;
            SaveIndex();
            Changed?.Invoke();
            try { await MaterializeAsync(edit, progress); }
            catch (Exception ex) { throw new LoopEditRenderException(edit, ex); }
            return edit;
        }
        finally
        {
            // Released on every path, including a failed save, so the source can be edited again.
            lock (_gate) _renderingSourceIds.Remove(source.Id);
        }
    }

    /// <summary>
    /// Regenerate the still cover for an edit whose encrypted render already
    /// exists: decrypt the local bytes and re-extract. Returns true when a
    /// cover exists afterwards.
    /// </summary>
    public async Task<bool> RefreshStillAsync(string editId)
    {
        var uid = AuthManager.Shared.Uid;
        if (string.IsNullOrEmpty(uid) || !IsMaterialized(editId)) return false;
        string? plain = null;
        try
        {
            // Covers are rebuilt from the decrypted render because the plaintext retimed file was
            // deleted after encryption.
            plain = await DecryptForPlaybackAsync(editId);
            await EditStillCache.ExtractAsync(plain, editId, uid, EditStillCache.Generation);
            return EditStillCache.PathFor(editId) != null;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"[LoopEditLibrary] still refresh failed for {editId}: {ex.Message}");
            return false;
        }
        finally { if (plain != null) try { File.Delete(plain); } catch { } }
    }

    /// <summary>Remove the recipe. Local bytes and the still cover go with it.</summary>
    public async Task DeleteAsync(string editId)
    {
        // The cloud delete comes first; if it throws, the local recipe and bytes are kept.
        await CloudFunctions.DeleteLoopEditAsync(editId);
        lock (_gate) _recipes.Remove(editId);
        try { File.Delete(EncPath(editId)); } catch { }
        EditStillCache.Delete(editId);
        SaveIndex();
        Changed?.Invoke();
    }

    // ───────────────────────────── materialize ─────────────────────────────

    /// <summary>
    /// Render one recipe to local bytes. Already-materialized is a no-op
    /// completion; otherwise the render runs through the render tracker,
    /// which reports progress to both the tracker and the caller.
    /// </summary>
    public Task MaterializeAsync(LoopEdit edit, IProgress<double>? progress = null)
    {
        // A render already on disk completes at once and reports no progress.
        if (IsMaterialized(edit.Id)) return Task.CompletedTask;
        return _renders.RunAsync(edit.Id, tracked => RenderAsync(edit, new Both(tracked, progress)));
    }

    private async Task RenderAsync(LoopEdit edit, IProgress<double>? progress)
    {
        // The account this render began under. If it changed meanwhile,
        // nothing may be written under the new account.
        var owner = AuthManager.Shared.Uid;
        void RequireOwner()
        {
            if (owner == null || AuthManager.Shared.Uid != owner)
                throw new InvalidOperationException("The account changed during the render.");
        }

        // Downloads the source only when no copy large enough for the biggest display is cached.
        if (!CacheManager.Shared.IsCachedAtDisplayResolution(edit.SourceLoopId))
        {
            var source = LoopCatalog.Shared.LoopById(edit.SourceLoopId)
                ?? throw new InvalidOperationException($"Source loop '{edit.SourceLoopId}' is not in the catalog.");
            var variant = source.VariantForLargestDisplay(DORDEDOR.Engine.DisplayInfo.MaxPixelHeight());
            await CacheManager.Shared.DownloadAsync(source.Id, source.Name, source.Version, source.DownloadSourceUrl,
                                                    variant);
        }

        string? plainSource = null;
        // The unique suffix keeps two renders of the same edit from colliding on the temp file.
        var retimed  = Path.Combine(_tmpDir, $"edit-{edit.Id}-{Guid.NewGuid():N}.mp4.tmp");
        try
        {
            plainSource = await CacheManager.Shared.DecryptForPlaybackAsync(edit.SourceLoopId);
            var src = plainSource;

            // Colour-free recipes take the retime path; anything else goes
            // through the renderer.
            if (edit.IsColourFree)
            {
                await Task.Run(() => Mp4Retimer.Retime(src, retimed, edit.Speed));
                progress?.Report(1);
            }
            else
            {
                await LookRenderer.RenderAsync(src, retimed, edit.Look, edit.Strength, edit.Speed, progress);
            }

            // Checked before the cover and again before encryption, since each awaited step can
            // outlast an account switch.
            RequireOwner();
            var uid = AuthManager.Shared.Uid;
            if (!string.IsNullOrEmpty(uid))
                await EditStillCache.ExtractAsync(retimed, edit.Id, uid, EditStillCache.Generation);

            RequireOwner();
            var key = DerivedKey();
            var enc = EncPath(edit.Id);
            Directory.CreateDirectory(Path.GetDirectoryName(enc)!);
            // The key is bound to both uid and device, so the bytes decrypt only for this account
            // on this device.
            await Task.Run(() => Crypto.EncryptFileReplacing(retimed, enc, key));
        }
        finally
        {
            CacheManager.Shared.CleanupDecryptedFile(plainSource);
            // The plaintext render is always removed; only the encrypted copy persists.
            try { if (File.Exists(retimed)) File.Delete(retimed); } catch { }
        }
        // Fires only on success; an exception skips it.
        Changed?.Invoke();
    }

    /// <summary>
    /// Decrypt a materialized edit to a plaintext temp file the player reads
    /// by path. Each call gets its own file name.
    /// </summary>
    public string DecryptForPlayback(string editId)
    {
        var enc = EncPath(editId);
        if (!File.Exists(enc)) throw new FileNotFoundException("Edit not materialized: " + editId);
        // Eight hex characters let concurrent players decrypt the same edit without sharing a
        // file.
        var suffix = Guid.NewGuid().ToString("N")[..8];
        var tmp = Path.Combine(_tmpDir, $"edit-{editId}-{suffix}.mp4");
        try { Crypto.DecryptFileChunked(enc, tmp, DerivedKey()); }
        catch { try { File.Delete(tmp); } catch { } throw; }
        return tmp;
    }

    public Task<string> DecryptForPlaybackAsync(string editId) => Task.Run(() => DecryptForPlayback(editId));

    // ───────────────────────────── layout + persistence ─────────────────────────────

    private string UidDir() => Path.Combine(_editsRoot, AuthManager.Shared.Uid ?? throw new InvalidOperationException("No user signed in."));
    private string EncPath(string editId)
    {
        // Without a signed-in user this degrades to a path that does not
        // exist instead of throwing.
        var uid = AuthManager.Shared.Uid;
        // Reads Uid once so a sign-out between the check and the combine cannot produce a null
        // path segment.
        return uid != null ? Path.Combine(_editsRoot, uid, editId + ".enc") : Path.Combine(_editsRoot, "_nouser", editId + ".enc");
    }
    private string IndexPath() => Path.Combine(UidDir(), "edits-index.json");
    private byte[] DerivedKey() => Crypto.DeriveKey(AuthManager.Shared.Uid ?? throw new InvalidOperationException("Cannot derive edit key: no user signed in."),
                                                    DORDEDOR.Utilities.DeviceHelper.GetOrCreateDeviceUUID());

    private void LoadIndex()
    {
        try
        {
            if (AuthManager.Shared.Uid == null) return;
            var idx = IndexPath();
            if (File.Exists(idx))
            {
                var loaded = JsonSerializer.Deserialize<Dictionary<string, LoopEdit>>(File.ReadAllText(idx));
                // An index that parses to null is ignored and the empty map stays.
                if (loaded != null) lock (_gate) _recipes = loaded;
            }
        }
        catch { /* corrupt index — regenerated from the next cloud pull */ }
    }

    private void SaveIndex()
    {
        try
        {
            // No account, nothing to persist (and no UidDir to write to).
            if (AuthManager.Shared.Uid == null) return;
            Directory.CreateDirectory(UidDir());
            Dictionary<string, LoopEdit> snap;
            // Copied under the lock so serialization and file I/O run outside it.
            lock (_gate) snap = new Dictionary<string, LoopEdit>(_recipes);
            File.WriteAllText(IndexPath(), JsonSerializer.Serialize(snap));
        }
        catch { /* best-effort — the cloud pull rebuilds it */ }
    }

    /// <summary>Reports progress to a required and an optional receiver.</summary>
    private sealed class Both : IProgress<double>
    {
        private readonly IProgress<double> _first;
        private readonly IProgress<double>? _second;

        public Both(IProgress<double> first, IProgress<double>? second)
        {
            _first = first;
            _second = second;
        }

        public void Report(double value)
        {
            _first.Report(value);
            _second?.Report(value);
        }
    }
}

/// <summary>
/// A create whose render failed <b>after</b> its recipe saved.
/// <see cref="Edit"/> is the saved recipe, which stays in the library so a
/// later <c>RefreshAsync</c> can render it again.
/// </summary>
public sealed class LoopEditRenderException(LoopEdit edit, Exception inner) : Exception(inner.Message, inner)
{
    public LoopEdit Edit { get; } = edit;
}
