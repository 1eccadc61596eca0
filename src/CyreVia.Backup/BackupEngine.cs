/*
 * Coordinates backup runs so that only one run started through StartOrJoinRun is active at a time.
 * The scheduler loop, manual requests and resume requests all go through it, and it either returns
 * the task already running or starts a new one under _activeRunLock. Status changes are stored in
 * _currentStatus and raised through StatusChanged while that same lock is held. Pausing and
 * disposal cancel the active run's token source, and disposal also cancels the lifetime token that
 * ends the loop. Scheduled runs need Start to have been called, but RunNowAsync works without it.
 */
using System.Net;
using System.Net.Http;
using CyreVia.Backup.Core;

namespace CyreVia.Backup;

public sealed partial class BackupEngine : IDisposable
{
    /// <summary>
    /// The loop re-reads config this often, so a due interval run can start up to 30 seconds late.
    /// </summary>
    private static readonly TimeSpan SchedulePollInterval = TimeSpan.FromSeconds(30);
    private readonly ConfigStore _store;
    private readonly CyreViaApi _api;
    private readonly BackupManifest _manifest;
    private readonly AppDiagnostics _diagnostics;
    private readonly bool _launchedWithWindows;
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Guards the active run task, its cancellation source, the shutdown flag and the current
    /// status, and serializes every status publication.
    /// </summary>
    private readonly object _activeRunLock = new();
    /// <summary>
    /// Read under the lock and cancelled outside it; null means there is nothing to cancel, and
    /// callers tolerate a source that is already disposed.
    /// </summary>
    private CancellationTokenSource? _activeRunCancellation;
    private Task? _loop;
    /// <summary>
    /// Starts out completed, so the first StartOrJoinRun call sees no active run and starts one.
    /// </summary>
    private Task _activeRunTask = Task.CompletedTask;
    private DateTimeOffset? _lastAttemptUtc;
    private bool _shutdownAfterRun;
    private BackupRunStatus _currentStatus = new("Pronto", false, 0, 0, 0, 0, 0, BackupPhases.Idle);

    public BackupEngine(ConfigStore store, CyreViaApi api, AppDiagnostics diagnostics, bool launchedWithWindows)
    {
        _store = store;
        _api = api;
        _diagnostics = diagnostics;
        _launchedWithWindows = launchedWithWindows;
        _manifest = new BackupManifest(Path.Combine(store.DataDirectory, "manifest.json"));
    }

    public event Action<BackupRunStatus>? StatusChanged;
    public event Action? ShutdownRequested;
    public BackupRunStatus CurrentStatus { get { lock (_activeRunLock) { return _currentStatus; } } }
    public bool ShutdownAfterRunRequested { get { lock (_activeRunLock) { return _shutdownAfterRun; } } }

    /// <summary>
    /// Only the first call starts the loop; later calls keep the existing task.
    /// </summary>
    public void Start() => _loop ??= Task.Run(LoopAsync);

    public Task RunNowAsync() => StartOrJoinRun("manual");

    public async Task ResumeAsync()
    {
        Task activeRun;
        lock (_activeRunLock)
            activeRun = _activeRunTask;
        try
        {
            // A run cancelled by SetPaused ends in OperationCanceledException, and swallowing it
            // lets the resume go on. Other exceptions from the run reach the caller.
            await activeRun.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }

        // No new run starts if the engine is being disposed or the stored config is still paused.
        if (!_lifetime.IsCancellationRequested && !_store.Read().Paused)
            await StartOrJoinRun("resume").ConfigureAwait(false);
    }

    public void RequestShutdownAfterRun(bool enabled)
    {
        lock (_activeRunLock)
            _shutdownAfterRun = enabled;
        _diagnostics.Report("info", enabled ? "shutdown_armed" : "shutdown_cancelled", enabled ? "One-shot shutdown armed." : "One-shot shutdown cancelled.");
    }

    public void SetPaused(bool paused)
    {
        // Unpausing does nothing here, because ResumeAsync starts the next run. The Paused flag
        // lives in config and is not set by this method.
        if (!paused) return;
        CancellationTokenSource? cancellation;
        lock (_activeRunLock) cancellation = _activeRunCancellation;
        // Cancelling outside the lock means callbacks registered on the token do not run while
        // _activeRunLock is held.
        try { cancellation?.Cancel(); }
        catch (ObjectDisposedException) { }
        _diagnostics.Report("info", "backup_paused", "Backup paused by the user.", runId: CurrentStatus.RunId);
    }

    private Task StartOrJoinRun(string trigger)
    {
        lock (_activeRunLock)
        {
            // A second trigger during a run joins it: the caller gets the same task and only the
            // status message changes, so no parallel run starts.
            if (!_activeRunTask.IsCompleted)
            {
                var current = _currentStatus with { Message = "O backup já está a decorrer — este botão acompanha a mesma execução.", Running = true };
                PublishLocked(current);
                _diagnostics.Report("info", "backup_joined", "A backup request joined the active run.", runId: current.RunId);
                return _activeRunTask;
            }

            // The first 12 of the 32 hex digits of a GUID in "N" format tag this run's status and
            // diagnostics.
            var runId = Guid.NewGuid().ToString("N")[..12];
            // Publishing Preparing before the task is created means listeners see the new RunId
            // before any progress from the run.
            PublishLocked(new BackupRunStatus("A preparar o backup…", true, 0, 0, 0, 0, 0, BackupPhases.Preparing, RunId: runId));
            // Assigned while the lock is still held, so a concurrent StartOrJoinRun sees an
            // unfinished task and joins it. The run receives the lifetime token, which Dispose
            // cancels.
            _activeRunTask = BackupActivityMutex.RunAsync(() => RunOnceAsync(trigger, runId, _lifetime.Token));
            return _activeRunTask;
        }
    }

    private async Task LoopAsync()
    {
        try
        {
            // Cancelled at once if the engine is disposed during this first 8-second wait.
            await Task.Delay(TimeSpan.FromSeconds(8), _lifetime.Token).ConfigureAwait(false);
            var initial = _store.Read();
            // A launch run needs an unpaused config, a stored token and the schedule's launch
            // rule, which is told whether the process started with Windows.
            if (!initial.Paused && !string.IsNullOrWhiteSpace(initial.ProtectedToken) &&
                BackupSchedule.ShouldRunAtLaunch(initial, _launchedWithWindows))
                await StartOrJoinRun("startup").ConfigureAwait(false);

            while (!_lifetime.IsCancellationRequested)
            {
                await Task.Delay(SchedulePollInterval, _lifetime.Token).ConfigureAwait(false);
                var config = _store.Read();
                // Awaiting the run keeps the loop from polling again until that run finishes.
                if (!config.Paused && !string.IsNullOrWhiteSpace(config.ProtectedToken) && BackupSchedule.IsIntervalDue(config, _lastAttemptUtc, DateTimeOffset.UtcNow))
                    await StartOrJoinRun("schedule").ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
        catch (Exception error)
        {
            // Any other failure ends the loop for good, which stops scheduled runs. RunNowAsync
            // does not depend on the loop.
            _diagnostics.Report("error", "scheduler_failed", "The backup scheduler stopped unexpectedly.", error);
            Publish(new BackupRunStatus("O agendamento encontrou um erro. O botão manual continua disponível.", false, 0, 0, 0, 1, 0, BackupPhases.Failed));
        }
    }

    /// <summary>
    /// Order matters. A 401 HttpRequestException is tested before the general HTTP case, so it gets
    /// the re-association message instead of the connection one.
    /// </summary>
    private static string Friendly(Exception error)
    {
        if (error is HttpRequestException { StatusCode: HttpStatusCode.Unauthorized })
            return "a associação expirou; volta a associar o computador";
        if (error is DirectoryNotFoundException)
            return error.Message;
        if (error is HttpRequestException)
            return "não foi possível ligar ao CyreVia";
        if (!string.IsNullOrWhiteSpace(error.Message))
            return error.Message;
        return "erro de ligação";
    }

    private void Publish(BackupRunStatus status)
    {
        lock (_activeRunLock) PublishLocked(status);
    }

    /// <summary>
    /// The caller must hold _activeRunLock. Handlers run synchronously under it, so a handler that
    /// waits on another thread needing the lock will stall.
    /// </summary>
    private void PublishLocked(BackupRunStatus status)
    {
        _currentStatus = status;
        StatusChanged?.Invoke(status);
    }

    public void Dispose()
    {
        _lifetime.Cancel();
        CancellationTokenSource? cancellation;
        lock (_activeRunLock) cancellation = _activeRunCancellation;
        try { cancellation?.Cancel(); }
        catch (ObjectDisposedException) { }
        // Waits at most two seconds for the loop to notice cancellation. An AggregateException
        // from the finished task is ignored.
        try { _loop?.Wait(TimeSpan.FromSeconds(2)); }
        catch (AggregateException) { }
        _lifetime.Dispose();
    }

    private sealed record PlannedUpload(string Signature, long Length);
}
