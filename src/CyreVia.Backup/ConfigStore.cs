/*
 * Keeps the backup configuration in memory and mirrors it to config.json under local application
 * data. The constructor loads the file, using defaults when it is missing, unreadable or invalid
 * JSON. It then normalizes the schedule settings, fills in default folders when none are listed,
 * and saves the result. Read hands out a deep copy and Update mutates the live object and saves
 * it, both under one lock, so callers never hold the in-memory instance. Tokens are encrypted with
 * DPAPI for the current Windows user and returned as Base64.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CyreVia.Backup.Core;

namespace CyreVia.Backup;

public sealed class ConfigStore : IDisposable
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private readonly string _configPath;
    private BackupConfig _config;
    private readonly object _gate = new();

    public ConfigStore()
    {
        DataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CyreVia", "Backup");
        Directory.CreateDirectory(DataDirectory);
        _configPath = Path.Combine(DataDirectory, "config.json");
        _config = Load();
        _config.ScheduleMode = BackupSchedule.NormalizeMode(_config.ScheduleMode);
        _config.IntervalMinutes = BackupSchedule.NormalizeIntervalMinutes(_config.IntervalMinutes);
        // An empty folder list, including a fresh default config's, is replaced by whichever of
        // Desktop, Documents and Pictures exist.
        if (_config.Folders.Count == 0) _config.Folders = DefaultFolders();
        SaveLocked();
    }

    public string DataDirectory { get; }

    public BackupConfig Read()
    {
        // The copy means callers can only change the stored config through Update, which also
        // saves it.
        lock (_gate) return Clone(_config);
    }

    public void Update(Action<BackupConfig> update)
    {
        lock (_gate)
        {
            // The delegate runs under the lock. If it throws, nothing is saved, but any changes it
            // made before throwing stay in memory.
            update(_config);
            SaveLocked();
        }
    }

    public string ProtectToken(string token)
    {
        var raw = Encoding.UTF8.GetBytes(token);
        var protectedBytes = ProtectedData.Protect(raw, null, DataProtectionScope.CurrentUser);
        // Clears the plaintext byte copy once it is encrypted; the token string passed in is not
        // cleared.
        CryptographicOperations.ZeroMemory(raw);
        return Convert.ToBase64String(protectedBytes);
    }

    public string UnprotectToken(string protectedToken)
    {
        // Invalid Base64 throws FormatException, and data protected for another user or machine
        // fails to decrypt.
        var raw = ProtectedData.Unprotect(Convert.FromBase64String(protectedToken), null, DataProtectionScope.CurrentUser);
        try { return Encoding.UTF8.GetString(raw); }
        finally { CryptographicOperations.ZeroMemory(raw); }
    }

    private BackupConfig Load()
    {
        try
        {
            var text = File.ReadAllText(_configPath);
            var loaded = JsonSerializer.Deserialize<BackupConfig>(text, JsonOptions);
            // A file holding just JSON null deserializes to null and also falls back to defaults.
            return loaded ?? new BackupConfig();
        }
        catch (IOException) { return new BackupConfig(); }
        catch (JsonException) { return new BackupConfig(); }
        catch (UnauthorizedAccessException) { return new BackupConfig(); }
    }

    private void SaveLocked()
    {
        Directory.CreateDirectory(DataDirectory);
        // Writing a uniquely named temp file and then moving it over the target means an
        // interrupted write leaves the previous config intact.
        var tempPath = $"{_configPath}.{Guid.NewGuid():N}.tmp";
        File.WriteAllText(tempPath, JsonSerializer.Serialize(_config, JsonOptions));
        File.Move(tempPath, _configPath, true);
    }

    private static BackupConfig Clone(BackupConfig source)
    {
        var json = JsonSerializer.Serialize(source, JsonOptions);
        return JsonSerializer.Deserialize<BackupConfig>(json, JsonOptions) ?? new BackupConfig();
    }

    /// <summary>
    /// The case-insensitive Distinct drops duplicates when two special folders resolve to the same
    /// path.
    /// </summary>
    private static List<BackupFolder> DefaultFolders() =>
        new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            Environment.GetFolderPath(Environment.SpecialFolder.MyPictures)
        }.Where(path => !string.IsNullOrWhiteSpace(path) && Directory.Exists(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(path => new BackupFolder { Path = path, Label = BackupRules.SafeLabel(new DirectoryInfo(path).Name) })
            .ToList();

    public void Dispose() { }
}
