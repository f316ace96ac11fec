using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace DORDEDOR.Models;

/// <summary>
/// Playlist store, persisted as JSON in the app data folder.
/// </summary>
public class PlaylistLibrary
{
    /// <summary>
    /// The singleton loads playlists.json during construction, so the first touch of Shared does
    /// file I/O.
    /// </summary>
    public static readonly PlaylistLibrary Shared = new();

    /// <summary>
    /// Preset frequency stops.
    /// </summary>
    public static readonly int[] FrequencyStops = [1, 5, 10, 30, 60];

    public event Action? Changed;

    public IReadOnlyList<Playlist> Playlists => _playlists;
    private List<Playlist> _playlists = [];

    private readonly string _file;

    private PlaylistLibrary()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DORDEDOR");
        Directory.CreateDirectory(dir);
        _file = Path.Combine(dir, "playlists.json");
        Load();
    }

    public Playlist? ById(string id) => _playlists.FirstOrDefault(p => p.Id == id);

    public Playlist Create(string name)
    {
        var p = new Playlist { Name = name };
        _playlists.Add(p);
        Save();
        return p;
    }

    public void Upsert(Playlist playlist)
    {
        var index = _playlists.FindIndex(p => p.Id == playlist.Id);
        if (index >= 0) _playlists[index] = playlist;
        else _playlists.Add(playlist);
        Save();
    }

    public void Delete(string id)
    {
        // Saves and raises Changed only when something was actually removed; an unknown id is a
        // no-op.
        if (_playlists.RemoveAll(p => p.Id == id) > 0) Save();
    }

    public bool AddItem(string playlistId, PlaylistItemRef item)
    {
        var p = ById(playlistId);
        // Contains uses the item type's equality, so a duplicate reference is rejected and the
        // method returns false without saving.
        if (p is null || p.Items.Contains(item)) return false;
        p.Items.Add(item);
        Save();
        return true;
    }

    public void Save()
    {
        try
        {
            File.WriteAllText(_file, JsonSerializer.Serialize(_playlists));
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"[PlaylistLibrary] save failed: {ex.Message}");
        }

        // Changed fires even when the write failed, so listeners see in-memory state that may not
        // be on disk.
        Changed?.Invoke();
    }

    private void Load()
    {
        try
        {
            // A missing, unreadable or malformed file leaves the list empty; the next Save then
            // overwrites that file, so a file that fails to load is first kept aside as .bad.
            if (!File.Exists(_file)) return;
            var loaded = JsonSerializer.Deserialize<List<Playlist>>(File.ReadAllText(_file));
            if (loaded is not null) _playlists = loaded;
        }
        catch
        {
            try { File.Copy(_file, _file + ".bad", true); } catch { }
        }
    }
}
