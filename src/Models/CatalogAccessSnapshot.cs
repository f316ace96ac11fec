using System.IO;
using System.Text.Json;

namespace DORDEDOR.Models;

/// <summary>
/// The last non-empty catalog, kept as JSON so access checks still know a loop when no live
/// catalog is loaded. Best effort: neither call throws.
/// </summary>
public sealed class CatalogAccessSnapshot
{
    private readonly string _path;
    private readonly object _gate = new();
    private Dictionary<string, Loop>? _byId;

    public CatalogAccessSnapshot(string path) => _path = path;

    /// <summary>Replaces the snapshot with <paramref name="loops"/>; an empty list keeps the old one.</summary>
    public void Save(IReadOnlyList<Loop> loops)
    {
        if (loops.Count == 0) return;
        lock (_gate)
        {
            _byId = Index(loops);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                // Written beside and moved over, so a crash mid-write keeps the previous snapshot.
                var temp = _path + ".tmp";
                File.WriteAllText(temp, JsonSerializer.Serialize(loops));
                File.Move(temp, _path, overwrite: true);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"[CatalogAccessSnapshot] save failed: {ex.Message}");
            }
        }
    }

    /// <summary>The loop with this id in the snapshot, or null.</summary>
    public Loop? Find(string id)
    {
        lock (_gate)
        {
            _byId ??= Load();
            return _byId.TryGetValue(id, out var loop) ? loop : null;
        }
    }

    private Dictionary<string, Loop> Load()
    {
        try
        {
            if (File.Exists(_path))
                return Index(JsonSerializer.Deserialize<List<Loop>>(File.ReadAllText(_path)) ?? []);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"[CatalogAccessSnapshot] load failed: {ex.Message}");
        }
        return new();
    }

    // A later duplicate id wins instead of throwing.
    private static Dictionary<string, Loop> Index(IReadOnlyList<Loop> loops)
    {
        var byId = new Dictionary<string, Loop>();
        foreach (var loop in loops) byId[loop.Id] = loop;
        return byId;
    }
}
