using System.IO;

namespace DORDEDOR.Utilities;

/// <summary>Thrown by <see cref="DeviceKeyStore.GetOrCreate"/> when the key's file exists
/// but cannot be read or unprotected. Distinguishes a real fault from "not found" (which is
/// a normal first run).</summary>
public sealed class DeviceKeyUnavailableException : Exception
{
    public const string UserMessage = "DORDEDOR couldn't read this PC's saved key. Restart your PC and try again.";
    public DeviceKeyUnavailableException(Exception inner)
        : base(UserMessage, inner) { }
}

/// <summary>
/// The persistence core of <see cref="DeviceHelper"/>, parameterized on the protection scheme so it can be tested without DPAPI.
/// </summary>
public sealed class DeviceKeyStore
{
    private readonly string _path;
    private readonly Func<byte[], byte[]> _protect;
    private readonly Func<byte[], byte[]> _unprotect;
    private readonly object _lock = new();
    private string? _cached;

    public DeviceKeyStore(string path, Func<byte[], byte[]> protect, Func<byte[], byte[]> unprotect)
    {
        _path = path;
        _protect = protect;
        _unprotect = unprotect;
    }

    /// <summary>The key, minted and persisted the first time it is ever asked for.</summary>
    public string GetOrCreate()
    {
        lock (_lock) {
            // Once a key is read or created it is reused for the lifetime of this store.
            if (_cached != null) return _cached;
            try { return _cached = Read() ?? Create(); }
            // Pass an already-wrapped fault through unchanged.
            catch (DeviceKeyUnavailableException) { throw; }
            catch (Exception e)
            {
                // A stored key must never be silently replaced by a new one.
                StartupDiagnostics.Trace($"[device-key] unavailable: {e.GetType().Name}: {e.Message}");
                throw new DeviceKeyUnavailableException(e);
            }
        }
    }

    /// <summary>The stored key, or null on a first run (the file does not exist yet). Any
    /// other failure to read or unprotect the file throws — callers must not turn that
    /// into another guid.</summary>
    private string? Read()
    {
        byte[] bytes;
        try { bytes = File.ReadAllBytes(_path); }
        catch (FileNotFoundException) { return null; }
        catch (DirectoryNotFoundException) { return null; }
        // An unprotect failure or non-GUID content throws instead of returning null, so Create
        // never overwrites an existing key.
        var id = System.Text.Encoding.UTF8.GetString(_unprotect(bytes));
        if (!Guid.TryParse(id, out _)) throw new InvalidDataException("The stored device key is not a valid id.");
        return id;
    }

    private string Create()
    {
        var id = Guid.NewGuid().ToString();
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        // Write to a file only this process knows about, then move it into place: a
        // crash mid-write can never install a half-written key.
        var tmp = $"{_path}.{Guid.NewGuid():N}.new";
        try
        {
            File.WriteAllBytes(tmp, _protect(System.Text.Encoding.UTF8.GetBytes(id)));
            // File.Move without overwrite fails when a key file already exists. The first
            // installed key wins.
            try { File.Move(tmp, _path); }
            catch (IOException) when (File.Exists(_path))
            {
                // Another process installed a key first: use theirs.
                return Read() ?? throw new IOException("The device key disappeared while being read.");
            }
        }
        finally { try { File.Delete(tmp); } catch { } }
        return id;
    }
}
