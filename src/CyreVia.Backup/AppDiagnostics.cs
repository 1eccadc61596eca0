/*
 * Records client diagnostic events locally and forwards them to a server in batches. Report cleans
 * up each event, appends it as a JSON line to a size-rotated local log, and adds it to a bounded
 * pending list that is rewritten to disk after each change, so unsent events survive a restart. A
 * background loop wakes on a semaphore signal or every 30 seconds, sends up to 20 pending events
 * with the saved token, removes the sent ones by Id, and signals itself again while more remain.
 * Report and the flush path change the pending list and both files only while holding _gate.
 * Dispose cancels the loop and waits briefly for it.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using CyreVia.Backup.Core;

namespace CyreVia.Backup;

[SupportedOSPlatform("windows")]
public sealed class AppDiagnostics : IDisposable
{
    /// <summary>
    /// When the pending list grows past this cap, the oldest events are dropped; 251 queued events
    /// keep the newest 250.
    /// </summary>
    private const int MaximumPendingEvents = 250;
    private const int BatchSize = 20;
    /// <summary>
    /// Once the local log reaches 2 MiB, it is rotated before the next line is written.
    /// </summary>
    private const long MaximumLocalLogBytes = 2 * 1024 * 1024;
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = false
    };

    private readonly ConfigStore _store;
    private readonly CyreViaApi _api;
    private readonly string _pendingPath;
    private readonly List<ClientDiagnosticEvent> _pending;
    private readonly object _gate = new();
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// The semaphore starts at zero, so the loop sleeps until a Release or its timeout, and each
    /// Release wakes one wait.
    /// </summary>
    private readonly SemaphoreSlim _signal = new(0, int.MaxValue);
    private readonly Task _sender;

    public AppDiagnostics(ConfigStore store, CyreViaApi api)
    {
        _store = store;
        _api = api;
        LocalLogPath = Path.Combine(store.DataDirectory, "diagnostics.jsonl");
        _pendingPath = Path.Combine(store.DataDirectory, "diagnostics-pending.json");
        // The pending list is loaded before the sender task starts, so events left from an earlier
        // session are sent too.
        _pending = LoadPending();
        _sender = Task.Run(SenderLoopAsync);
        // This first signal makes the loop try an immediate flush of any events that were
        // reloaded.
        SignalSender();
    }

    public string LocalLogPath { get; }

    public void Report(
        string level,
        string eventName,
        string message,
        Exception? exception = null,
        string runId = "",
        int? total = null,
        int? uploaded = null,
        int? skipped = null,
        int? failed = null)
    {
        var diagnostic = new ClientDiagnosticEvent
        {
            Level = NormalizeLevel(level),
            Event = NormalizeEventName(eventName),
            Message = Sanitize(message),
            AppVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "unknown",
            ExceptionType = exception?.GetType().Name ?? string.Empty,
            RunId = NormalizeRunId(runId),
            Total = total,
            Uploaded = uploaded,
            Skipped = skipped,
            Failed = failed,
        };

        try
        {
            lock (_gate)
            {
                // If the local write throws, the event is not queued either, because the catch
                // below swallows the whole step.
                AppendLocalLocked(diagnostic);
                _pending.Add(diagnostic);
                if (_pending.Count > MaximumPendingEvents)
                {
                    // The oldest entries are removed from the front of the list.
                    _pending.RemoveRange(0, _pending.Count - MaximumPendingEvents);
                }

                PersistPendingLocked();
            }

            SignalSender();
        }
        catch
        {
            // Diagnostics should never interrupt the user's backup flow.
        }
    }

    /// <summary>
    /// This returns true only when the queue is empty after one batch attempt. With more than 20
    /// events pending it can return false even after a successful send. It also returns false when
    /// events remain because no token is saved.
    /// </summary>
    public async Task<bool> FlushNowAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            await FlushOnceAsync(cancellationToken).ConfigureAwait(false);
            lock (_gate)
            {
                return _pending.Count == 0;
            }
        }
        catch
        {
            return false;
        }
    }

    private async Task SenderLoopAsync()
    {
        try
        {
            while (!_lifetime.IsCancellationRequested)
            {
                // The 30-second timeout retries queued events periodically even when nothing new
                // is reported.
                await _signal.WaitAsync(TimeSpan.FromSeconds(30), _lifetime.Token).ConfigureAwait(false);
                try
                {
                    await FlushOnceAsync(_lifetime.Token).ConfigureAwait(false);
                }
                catch (Exception exception)
                    when (exception is IOException or HttpRequestException or TaskCanceledException or FormatException or CryptographicException)
                {
                    // Retain the bounded queue and try again on the next signal or lifecycle flush.
                }
            }
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
        }
    }

    private async Task FlushOnceAsync(CancellationToken cancellationToken)
    {
        List<ClientDiagnosticEvent> batch;
        lock (_gate)
        {
            // The batch is copied under the lock so the network call runs without holding it.
            batch = _pending.Take(BatchSize).ToList();
        }

        if (batch.Count == 0)
        {
            return;
        }

        var saved = _store.Read();
        // Without a saved token nothing is sent, and the events stay queued.
        if (string.IsNullOrWhiteSpace(saved.ProtectedToken))
        {
            return;
        }

        var token = _store.UnprotectToken(saved.ProtectedToken);
        using var sendTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Each send is limited to 20 seconds and is also cancelled when the lifetime token fires.
        sendTimeout.CancelAfter(TimeSpan.FromSeconds(20));
        await _api.SendDiagnosticsAsync(saved.ServerUrl, token, batch, sendTimeout.Token)
            .ConfigureAwait(false);

        // Sent events are removed by Id rather than by position, because Report may trim the front
        // of the list while the batch is in flight.
        var ids = batch.Select(item => item.Id).ToHashSet(StringComparer.Ordinal);
        lock (_gate)
        {
            _pending.RemoveAll(item => ids.Contains(item.Id));
            PersistPendingLocked();
        }

        lock (_gate)
        {
            if (_pending.Count > 0)
            {
                // Signalling again sends the next batch straight away instead of waiting for the
                // 30-second timeout.
                SignalSender();
            }
        }
    }

    private List<ClientDiagnosticEvent> LoadPending()
    {
        try
        {
            var items = JsonSerializer.Deserialize<List<ClientDiagnosticEvent>>(File.ReadAllText(_pendingPath), JsonOptions)
                ?? [];
            // Only the newest 250 events are kept if the file holds more.
            return items.TakeLast(MaximumPendingEvents).ToList();
        }
        catch (IOException)
        {
        }
        catch (JsonException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }

        // A missing, unreadable or malformed file, or JSON null, yields an empty queue.
        return [];
    }

    private void AppendLocalLocked(ClientDiagnosticEvent diagnostic)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(LocalLogPath)!);
        if (File.Exists(LocalLogPath) && new FileInfo(LocalLogPath).Length >= MaximumLocalLogBytes)
        {
            // Only one older generation is kept, so the local log takes at most about twice the
            // limit on disk.
            File.Move(LocalLogPath, LocalLogPath + ".previous", overwrite: true);
        }

        File.AppendAllText(LocalLogPath, JsonSerializer.Serialize(diagnostic, JsonOptions) + Environment.NewLine);
    }

    private void PersistPendingLocked()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_pendingPath)!);
        // Writing to a unique temporary file and then moving it replaces the pending file in one
        // step, so it is never left half-written.
        var temporaryPath = $"{_pendingPath}.{Guid.NewGuid():N}.tmp";
        File.WriteAllText(temporaryPath, JsonSerializer.Serialize(_pending, JsonOptions));
        File.Move(temporaryPath, _pendingPath, overwrite: true);
    }

    private void SignalSender()
    {
        try
        {
            // A full count or a disposed semaphore is ignored, because either a wake-up is already
            // pending or the loop has ended.
            _signal.Release();
        }
        catch (SemaphoreFullException)
        {
        }
        catch (ObjectDisposedException)
        {
        }
    }

    /// <summary>
    /// Matching is case-insensitive, and any other level, such as "Debug", becomes "info".
    /// </summary>
    private static string NormalizeLevel(string value) => value.ToLowerInvariant() switch
    {
        "warning" => "warning",
        "error" => "error",
        "critical" => "critical",
        _ => "info",
    };

    private static string NormalizeEventName(string value)
    {
        // Runs of disallowed characters become one underscore, and underscores at the ends are
        // trimmed. "Upload Failed!" becomes "upload_failed". An empty result becomes "app_event",
        // and the name is cut to 64 characters.
        var normalized = EventNamePattern.Replace(value.ToLowerInvariant(), "_").Trim('_');
        return string.IsNullOrWhiteSpace(normalized) ? "app_event" : normalized[..Math.Min(64, normalized.Length)];
    }

    private static string NormalizeRunId(string value)
    {
        // Only ASCII letters, digits and hyphens are kept, cut to 64 characters. An empty input
        // stays empty.
        var sanitized = RunIdPattern.Replace(value, string.Empty);
        return sanitized[..Math.Min(64, sanitized.Length)];
    }

    private static string Sanitize(string value)
    {
        var sanitized = value.Replace('\r', ' ').Replace('\n', ' ').Trim();
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (!string.IsNullOrWhiteSpace(profile))
        {
            sanitized = Regex.Replace(sanitized, Regex.Escape(profile), "%USERPROFILE%", RegexOptions.IgnoreCase);
        }

        sanitized = BearerPattern.Replace(sanitized, "Bearer [redacted]");
        sanitized = UrlQueryPattern.Replace(sanitized, "$1");
        return sanitized[..Math.Min(500, sanitized.Length)];
    }

    public void Dispose()
    {
        // Cancelling first wakes a waiting loop through its token. The wait is capped at two
        // seconds, and faults from the sender are swallowed before the semaphore and token source
        // are disposed.
        _lifetime.Cancel();
        try
        {
            _sender.Wait(TimeSpan.FromSeconds(2));
        }
        catch (AggregateException)
        {
        }
        _signal.Dispose();
        _lifetime.Dispose();
    }

    private static readonly Regex EventNamePattern = new("[^a-z0-9_.-]+");

    private static readonly Regex RunIdPattern = new("[^A-Za-z0-9-]+");

    private static readonly Regex BearerPattern = new(@"Bearer\s+[^\s]+", RegexOptions.IgnoreCase);

    private static readonly Regex UrlQueryPattern = new(@"(https?://[^?\s]+)\?[^\s]+", RegexOptions.IgnoreCase);
}
