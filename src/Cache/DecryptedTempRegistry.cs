using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;

namespace DORDEDOR.Cache;

/// <summary>
/// Per-loop refcount for decrypted playback temps, with dedupe: concurrent Acquire()s of
/// the same loop share ONE decrypt and get the SAME path with the refcount incremented
/// (so a loop shown in two panes at once isn't decrypted twice). The last Release deletes the temp.
/// </summary>
public sealed class DecryptedTempRegistry
{
    /// <summary>
    /// Refs counts outstanding Acquire results for this path; Stamp ties the temp to the source
    /// version it was decrypted from.
    /// </summary>
    private sealed class Entry
    {
        public required string Key { get; init; }
        public required string Stamp { get; init; }
        public int Refs;
    }

    private readonly string _dir;
    private readonly object _gate = new();
    private readonly Dictionary<string, Entry> _byPath = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _currentPathByKey = new(StringComparer.OrdinalIgnoreCase);
    // Per-KEY gate (loop id), distinct from the registry-wide _gate: two Acquire()s of the same KEY
    // serialise here so the second waits and then sees the first's completed temp (dedupe);
    // DIFFERENT keys never touch each other's lock.
    private readonly ConcurrentDictionary<string, object> _keyLocks = new(StringComparer.OrdinalIgnoreCase);

    public DecryptedTempRegistry(string dir) { _dir = dir; }

    public int Count { get { lock (_gate) return _byPath.Count; } }

    public string Acquire(string key, string stamp, Action<string> decryptTo)
    {
        var keyLock = _keyLocks.GetOrAdd(key, _ => new object());
        // The key lock is held through "check-then-decrypt" so a second caller for the same
        // loop either reuses the first's entry or waits for its decrypt to finish.
        lock (keyLock)
        {
            lock (_gate)
            {
                // Reuse only when the stamp matches and the file still exists. Otherwise a fresh
                // temp is made, and any older entry keeps its own refs until released.
                if (_currentPathByKey.TryGetValue(key, out var p) && _byPath.TryGetValue(p, out var e)
                    && e.Stamp == stamp && File.Exists(p)) { e.Refs++; return p; }
                // fall through: no entry, stale stamp, or file wiped

            }
            // The random suffix keeps a new temp from colliding with an older temp for the same
            // key that earlier callers still hold.
            var final = Path.Combine(_dir, key + "-" + Guid.NewGuid().ToString("N")[..8] + ".mp4");
            var partial = final + ".part";
            try
            {
                // Decrypting into .part and then moving means a path handed out or reused always
                // names a complete file.
                decryptTo(partial);
                File.Move(partial, final);
            }
            catch
            {
                try { File.Delete(partial); } catch { }
                throw;
            }
            lock (_gate)
            {
                _byPath[final] = new Entry { Key = key, Stamp = stamp, Refs = 1 };
                // The key now maps to the newest temp; an older entry stays in _byPath until its
                // last Release.
                _currentPathByKey[key] = final;
            }
            return final;
        }
    }

    public bool Release(string path)
    {
        Entry? e;
        lock (_gate)
        {
            // An unknown or already-released path returns false and changes no count.
            if (!_byPath.TryGetValue(path, out e)) return false;
            if (--e.Refs > 0) return true;
            _byPath.Remove(path);
            // Clear the key mapping only if it still points at this path, since a newer temp may
            // have replaced it.
            if (_currentPathByKey.TryGetValue(e.Key, out var current) && string.Equals(current, path, StringComparison.OrdinalIgnoreCase))
                _currentPathByKey.Remove(e.Key);
        }
        // Last reference gone: delete the temp. A failing delete (e.g. the file is still
        // locked by playback) is swallowed rather than propagated.
        try { if (File.Exists(path)) File.Delete(path); } catch { }
        return true;
    }
}
