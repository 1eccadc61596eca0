using System.Diagnostics;
using System.Net;
using System.Net.Http;
using CyreVia.Backup.Core;

namespace CyreVia.Backup;

public sealed partial class BackupEngine
{
    /// <summary>
    /// One backup run: scans the enabled folders against the manifest, then sends what changed.
    /// It never throws: every end is a status that is not running, except closing the program,
    /// which ends it quietly.
    /// </summary>
    private async Task RunOnceAsync(string trigger, string runId, CancellationToken cancellationToken)
    {
        // Linked so that both the app lifetime and a pause can cancel this run. The source is
        // disposed when the method returns, so the field that exposes it is cleared in the finally
        // below.
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        lock (_activeRunLock)
        {
            // Set when the attempt starts, not when it ends. The scheduler passes this value to
            // IsIntervalDue, so a failed run still counts as an attempt.
            _lastAttemptUtc = DateTimeOffset.UtcNow;
            _activeRunCancellation = cancellation;
        }

        var token = cancellation.Token;
        // These counters are captured by Status and Report, so every status reads their values at
        // the moment it is built.
        int scanned = 0, skipped = 0, uploaded = 0, failed = 0;
        long bytesTotal = 0, bytesDone = 0;
        var planned = new List<(BackupFolder Folder, FileInfo File, string RelativePath, PlannedUpload Upload)>();
        var clock = new Stopwatch();
        // Speed and ETA stay empty until the clock starts, so the scanning phase reports no rate.
        BackupRunStatus Status(string message, bool running, string phase, long transferred)
        {
            var progress = BackupProgress.Calculate(transferred, bytesTotal, clock.Elapsed);
            return new(message, running, scanned, uploaded, skipped, failed, scanned, phase, runId, planned.Count,
                transferred, bytesTotal, progress.BytesPerSecond, progress.Eta);
        }

        void Report(string level, string eventName, string message, Exception? error = null) =>
            _diagnostics.Report(level, eventName, message, error, runId, scanned, uploaded, skipped, failed);

        _diagnostics.Report("info", "backup_started", $"Backup started ({trigger}).", runId: runId);
        try
        {
            var config = _store.Read();
            // Checked before any network call, so an unpaired computer fails with a readable
            // message.
            if (string.IsNullOrWhiteSpace(config.ProtectedToken))
                throw new InvalidOperationException("este computador ainda não está associado ao CyreVia");
            var apiToken = _store.UnprotectToken(config.ProtectedToken);
            // The server reply supplies the direct-upload limit and chunk size used for every
            // upload below. A failure here ends the run before scanning.
            var server = await _api.StatusAsync(config.ServerUrl, apiToken, token).ConfigureAwait(false);

            const string scanning = "A procurar alterações nas tuas pastas…";
            Publish(Status(scanning, true, BackupPhases.Scanning, 0));
            foreach (var folder in config.Folders.Where(folder => folder.Enabled))
            {
                // A missing enabled folder fails the whole run rather than being skipped.
                if (!Directory.Exists(folder.Path))
                    throw new DirectoryNotFoundException($"a pasta \"{folder.Path}\" já não existe");
                foreach (var file in BackupRules.EnumerateFiles(folder, token))
                {
                    scanned++;
                    var signature = BackupRules.Signature(file);
                    var relativePath = BackupRules.RelativePath(folder, file);
                    // Only files whose manifest entry matches the current signature are skipped.
                    // New or changed files are planned.
                    if (_manifest.Matches(BackupRules.ManifestKey(folder, relativePath), signature))
                        skipped++;
                    else
                        planned.Add((folder, file, relativePath, new PlannedUpload(signature, file.Length)));
                    // Every file would flood the window with updates on large folders.
                    if (scanned % 50 == 0)
                        Publish(Status(scanning, true, BackupPhases.Scanning, 0));
                }
            }

            // The total uses the lengths seen by the scan. A file that grew since then can push
            // the transferred bytes past the total, and the window clamps the percentage.
            bytesTotal = planned.Sum(item => item.Upload.Length);
            // Started only after scanning, so speed and ETA measure upload time alone.
            clock.Start();
            const string uploading = "A guardar as alterações no CyreVia…";
            Publish(Status(uploading, true, BackupPhases.Uploading, 0));
            foreach (var (folder, file, relativePath, upload) in planned)
            {
                // Checked between files. A pause during a file relies on the token passed to
                // UploadAsync.
                token.ThrowIfCancellationRequested();
                // One failed file is counted and the run goes on. Cancellation and 401
                // Unauthorized are not caught here, so they reach the outer handlers and end the
                // whole run.
                try
                {
                    await _api.UploadAsync(config.ServerUrl, apiToken, folder, file, server.DirectLimit, server.ChunkSize,
                        (sent, _) => Publish(Status(uploading, true, BackupPhases.Uploading, bytesDone + sent)), token).ConfigureAwait(false);
                    // The signature seen by the scan is recorded, so a file changed since then is sent again.
                    _manifest.Record(BackupRules.ManifestKey(folder, relativePath), upload.Signature);
                    uploaded++;
                }
                catch (Exception error) when (!token.IsCancellationRequested
                    && error is not HttpRequestException { StatusCode: HttpStatusCode.Unauthorized })
                {
                    failed++;
                    _diagnostics.Report("warning", "file_upload_failed", $"A file could not be sent: {folder.Label}/{relativePath}", error, runId);
                }

                // Advanced for failed files too, so the progress still reaches the total when some
                // uploads fail.
                bytesDone += upload.Length;
                Publish(Status(uploading, true, BackupPhases.Uploading, bytesDone));
            }

            // Recorded even when some files failed. Only a failed, paused or closed run leaves the
            // last run time unchanged.
            _store.Update(saved => saved.LastRunUtc = DateTimeOffset.UtcNow);
            Publish(Status(failed == 0
                    ? "Backup concluído. Os teus ficheiros estão guardados."
                    : $"Backup concluído, mas {failed:N0} ficheiro(s) não foram enviados.",
                false, BackupPhases.Completed, bytesDone));
            // Logged as a warning when any file failed, so partial runs stand out in diagnostics.
            Report(failed == 0 ? "info" : "warning", "backup_completed", "Backup completed.");
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // Closing the app and pausing both cancel through the linked token. The lifetime token
            // tells them apart. On close no status is published.
            if (_lifetime.IsCancellationRequested)
            {
                Report("info", "backup_closed", "Backup stopped because the app is closing.");
                return;
            }

            // The two cancellation paths return here, so a paused or closing run never triggers
            // the one-shot shutdown and leaves the request armed.
            Publish(Status("Backup em pausa. Retoma quando quiseres.", false, BackupPhases.Paused, bytesDone));
            Report("info", "backup_stopped", "Backup stopped by a pause.");
            return;
        }
        catch (Exception error)
        {
            // As with a scheduler failure, a failed run counts at least one error, so the tray warns.
            Publish(Status($"O backup falhou: {Friendly(error)}", false, BackupPhases.Failed, bytesDone) with { Failed = Math.Max(1, failed) });
            Report("error", "backup_failed", "Backup failed.", error);
        }
        finally
        {
            // Cleared before the source is disposed at method exit, so a later pause finds nothing
            // to cancel.
            lock (_activeRunLock)
                _activeRunCancellation = null;
        }

        bool shutdown;
        // Read and reset in one lock, so the one-shot request fires at most once, after a
        // completed or failed run.
        lock (_activeRunLock)
        {
            shutdown = _shutdownAfterRun;
            _shutdownAfterRun = false;
        }

        // Raised on the run's thread. Subscribers must marshal to their own thread.
        if (shutdown)
            ShutdownRequested?.Invoke();
    }
}
