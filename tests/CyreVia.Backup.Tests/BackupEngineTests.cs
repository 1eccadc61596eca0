using System.Net;
using CyreVia.Backup.Core;

namespace CyreVia.Backup.Tests;

public class BackupEngineTests
{
    private const int Big = 2_621_440;

    [Fact]
    public async Task FirstRunSendsChangedFilesWholeAndInChunksAndSecondRunSkipsThem()
    {
        using var app = new TestApp();
        var folder = app.AddFolder("Docs", ("a.txt", 10), ("sub/big.bin", Big));
        var big = new FileInfo(Path.Combine(folder.Path, "sub", "big.bin"));
        // The server already holds the second 1 MiB chunk of an earlier, interrupted upload.
        var uploadId = BackupRules.StableUploadId(folder, "sub/big.bin", big);
        app.Server.Chunks[uploadId] = new() { [1] = File.ReadAllBytes(big.FullName).Skip(1_048_576).Take(1_048_576).ToArray() };

        await app.Engine.RunNowAsync();

        var done = app.Last;
        Assert.Equal((BackupPhases.Completed, false, 2, 2, 0, 0), (done.Phase, done.Running, done.Total, done.Uploaded, done.Skipped, done.Failed));
        Assert.Equal(File.ReadAllBytes(Path.Combine(folder.Path, "a.txt")), app.Server.Files["Docs/a.txt"]);
        Assert.Equal(File.ReadAllBytes(big.FullName), app.Server.Files["Docs/sub/big.bin"]);
        Assert.Equal(["/api/backup/upload-chunk sub/big.bin#0", "/api/backup/upload-chunk sub/big.bin#2"],
            app.Server.Requests.Where(request => request.StartsWith("/api/backup/upload-chunk")));
        Assert.Contains(app.Statuses, status => status.Phase == BackupPhases.Uploading && status.BytesTransferred == Big + 10 && status.BytesTotal == Big + 10);
        Assert.NotNull(app.Store.Read().LastRunUtc);

        var earlier = app.Server.Requests.Count;
        await app.Engine.RunNowAsync();

        Assert.Equal((BackupPhases.Completed, 2, 0, 2), (app.Last.Phase, app.Last.Total, app.Last.Uploaded, app.Last.Skipped));
        Assert.DoesNotContain(app.Server.Requests.Skip(earlier), request => request.StartsWith("/api/backup/upload"));
    }

    [Fact]
    public async Task PauseEndsTheRunAsPausedKeepsTheShutdownArmedAndResumeFinishesAndShutsDownOnce()
    {
        using var app = new TestApp();
        var folder = app.AddFolder("Docs", ("1.txt", 5), ("2.txt", 5), ("3.txt", 5));
        var shutdowns = 0;
        app.Engine.ShutdownRequested += () => shutdowns++;
        app.Engine.RequestShutdownAfterRun(true);
        app.Server.Intercept = (path, _) =>
        {
            if (path == "/api/backup/upload" && app.Server.Files.Count == 0)
            {
                // As MainForm.TogglePause does.
                app.Store.Update(config => config.Paused = true);
                app.Engine.SetPaused(true);
            }

            return null;
        };

        await app.Engine.RunNowAsync();

        Assert.Equal((BackupPhases.Paused, false), (app.Last.Phase, app.Last.Running));
        Assert.True(app.Last.Uploaded < 3);
        Assert.Equal(0, shutdowns);
        Assert.True(app.Engine.ShutdownAfterRunRequested);

        app.Store.Update(config => config.Paused = false);
        await app.Engine.ResumeAsync();

        Assert.Equal(BackupPhases.Completed, app.Last.Phase);
        Assert.Equal(3, app.Server.Files.Count);
        Assert.Equal(1, shutdowns);
        Assert.False(app.Engine.ShutdownAfterRunRequested);

        await app.Engine.RunNowAsync();
        Assert.Equal(1, shutdowns);
    }

    [Fact]
    public async Task AFailingFileIsCountedWhileTheOthersAreSentAndIsTriedAgainNextRun()
    {
        using var app = new TestApp();
        app.AddFolder("Docs", ("a.txt", 5), ("bad.txt", 5), ("c.txt", 5));
        app.Server.Intercept = (_, query) => query.TryGetValue("relative_path", out var file) && file == "bad.txt" ? HttpStatusCode.InternalServerError : null;

        await app.Engine.RunNowAsync();

        Assert.Equal((BackupPhases.Completed, 3, 2, 1), (app.Last.Phase, app.Last.Total, app.Last.Uploaded, app.Last.Failed));
        Assert.Equal(["Docs/a.txt", "Docs/c.txt"], app.Server.Files.Keys.OrderBy(name => name));
        Assert.Contains("1 ficheiro(s) não foram enviados", app.Last.Message);

        app.Server.Intercept = (_, _) => null;
        await app.Engine.RunNowAsync();

        Assert.Equal((1, 2, 0), (app.Last.Uploaded, app.Last.Skipped, app.Last.Failed));
        Assert.True(app.Server.Files.ContainsKey("Docs/bad.txt"));
    }

    [Fact]
    public async Task FailedRunsSayWhyAndStillRaiseAnArmedShutdown()
    {
        using (var unassociated = new TestApp(associated: false))
        {
            unassociated.AddFolder("Docs", ("a.txt", 5));
            await unassociated.Engine.RunNowAsync();
            Assert.Equal((BackupPhases.Failed, false), (unassociated.Last.Phase, unassociated.Last.Running));
            Assert.Contains("não está associado", unassociated.Last.Message);
        }

        using var app = new TestApp();
        var folder = app.AddFolder("Docs", ("a.txt", 5), ("b.txt", 5));
        var shutdowns = 0;
        app.Engine.ShutdownRequested += () => shutdowns++;
        app.Engine.RequestShutdownAfterRun(true);
        // An expired association stops the run at the first file (after its retries) instead of
        // counting each file as failed.
        app.Server.Intercept = (path, _) => path == "/api/backup/upload" ? HttpStatusCode.Unauthorized : null;

        await app.Engine.RunNowAsync();

        Assert.Equal(BackupPhases.Failed, app.Last.Phase);
        Assert.Equal("O backup falhou: a associação expirou; volta a associar o computador", app.Last.Message);
        Assert.Single(app.Server.Requests.Where(request => request.StartsWith("/api/backup/upload ")).Distinct());
        Assert.Equal(1, shutdowns);

        Directory.Delete(folder.Path, true);
        app.Server.Intercept = (_, _) => null;
        await app.Engine.RunNowAsync();

        Assert.Equal(BackupPhases.Failed, app.Last.Phase);
        Assert.Contains(folder.Path, app.Last.Message);
        Assert.Equal(1, shutdowns);
    }

    [Fact]
    public async Task DiagnosticsReachTheServerWithoutTheProfilePathOrTokens()
    {
        using var app = new TestApp();
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

        app.Diagnostics.Report("warning", "Upload Failed!", $"Could not read {profile.ToUpperInvariant()}/x.txt with Bearer abc123 at https://h/p?token=s");

        Assert.True(await app.Diagnostics.FlushNowAsync());
        Assert.Contains("upload_failed: Could not read %USERPROFILE%/x.txt with Bearer [redacted] at https://h/p", app.Server.LogMessages);
    }
}
