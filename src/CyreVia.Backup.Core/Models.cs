/*
 * Declares the data the backup client keeps and exchanges. This covers the local config with its
 * folder list, server replies for device registration, status and uploads, a run-status record and
 * a diagnostic event. JsonPropertyName attributes map chosen properties to snake_case names; the
 * rest follow the serializer's naming settings. Defaults give each new folder, config and event a
 * fresh id.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CyreVia.Backup.Core;

public sealed class BackupFolder
{
    /// <summary>
    /// Id stays fixed when Path or Label change. BackupRules builds manifest keys and upload ids
    /// from it, so a new Id makes every file look new.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Path { get; set; } = "";
    public string Label { get; set; } = "Pasta";
    public bool Enabled { get; set; } = true;
}

public sealed class BackupConfig
{
    public string ServerUrl { get; set; } = "https://cyrevia.example";
    /// <summary>
    /// Generated once for a new config; the "N" format is 32 hex digits without hyphens.
    /// </summary>
    public string InstallId { get; set; } = Guid.NewGuid().ToString("N");
    public string DeviceName { get; set; } = Environment.MachineName;
    public string Username { get; set; } = "";
    public string ProtectedToken { get; set; } = "";
    public bool StartWithWindows { get; set; } = true;
    public bool Paused { get; set; }
    /// <summary>
    /// Stored as a raw string; BackupSchedule.NormalizeMode interprets it, so any unknown value
    /// behaves as interval.
    /// </summary>
    public string ScheduleMode { get; set; } = BackupSchedule.Interval;
    public int IntervalMinutes { get; set; } = BackupSchedule.DefaultIntervalMinutes;
    public DateTimeOffset? LastRunUtc { get; set; }
    public List<BackupFolder> Folders { get; set; } = [];
}

public sealed class DeviceInfo
{
    public string Id { get; set; } = "";
    [JsonPropertyName("device_name")]
    public string DeviceName { get; set; } = "";
    [JsonPropertyName("backup_path")]
    public string BackupPath { get; set; } = "";
}

public sealed class DeviceRegistrationResponse
{
    public bool Authenticated { get; set; }
    public string Username { get; set; } = "";
    public string Token { get; set; } = "";
    public DeviceInfo Device { get; set; } = new();
}

public sealed class BackupServerStatus
{
    public bool Ok { get; set; }
    public string Username { get; set; } = "";
    public DeviceInfo Device { get; set; } = new();
    [JsonPropertyName("direct_limit")]
    public long DirectLimit { get; set; }
    [JsonPropertyName("chunk_size")]
    public int ChunkSize { get; set; }
    [JsonPropertyName("max_chunk_size")]
    public long MaxChunkSize { get; set; }
}

public sealed class UploadStatusResponse
{
    public bool Ok { get; set; }
    public List<int> Received { get; set; } = [];
}

public sealed record BackupRunStatus(string Message, bool Running, int Total = 0, int Uploaded = 0, int Skipped = 0, int Failed = 0,
    int Scanned = 0, string Phase = BackupPhases.Idle, string RunId = "", int PlannedUploads = 0,
    long BytesTransferred = 0, long BytesTotal = 0, double BytesPerSecond = 0, TimeSpan? Eta = null);

public sealed class ClientDiagnosticEvent
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    [JsonPropertyName("occurred_at")]
    public DateTimeOffset OccurredAt { get; set; } = DateTimeOffset.UtcNow;
    public string Level { get; set; } = "info";
    public string Event { get; set; } = "app_event";
    public string Message { get; set; } = "";
    [JsonPropertyName("app_version")]
    public string AppVersion { get; set; } = "";
    [JsonPropertyName("exception_type")]
    public string ExceptionType { get; set; } = "";
    [JsonPropertyName("run_id")]
    public string RunId { get; set; } = "";
    public int? Total { get; set; }
    public int? Uploaded { get; set; }
    public int? Skipped { get; set; }
    public int? Failed { get; set; }
}
