/*
 * Persists a map from key to signature so callers can tell whether an item changed since it was
 * recorded. The constructor reads the file once. Matches and Record share one lock, and each
 * Record rewrites the whole JSON file.
 */
using System.Text.Json;

namespace CyreVia.Backup.Core;

public sealed class BackupManifest
{
    private readonly string _path;
    private readonly object _gate = new();
    private Dictionary<string, string> _entries;

    public BackupManifest(string path)
    {
        _path = path;
        _entries = Load(path);
    }

    public bool Matches(string key, string signature)
    {
        lock (_gate)
        {
            return _entries.TryGetValue(key, out var current) && current == signature;
        }
    }

    public void Record(string key, string signature)
    {
        lock (_gate)
        {
            _entries[key] = signature;
            Save();
        }
    }

    private static Dictionary<string, string> Load(string path)
    {
        // A missing, unreadable or malformed file, or one holding JSON null, starts an empty map.
        try { return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? []; }
        catch (IOException) { return []; }
        catch (JsonException) { return []; }
        catch (UnauthorizedAccessException) { return []; }
    }

    private void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        // Writing to a unique temp name and then moving it over the target replaces the file in
        // one step.
        var temp = $"{_path}.{Guid.NewGuid():N}.tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(_entries));
        File.Move(temp, _path, true);
    }
}
