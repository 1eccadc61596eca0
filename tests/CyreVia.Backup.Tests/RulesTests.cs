using CyreVia.Backup.Core;

namespace CyreVia.Backup.Tests;

public class RulesTests
{
    private static readonly DateTimeOffset Now = new(2026, 12, 1, 12, 0, 0, TimeSpan.Zero);

    [Fact]
    public void ScheduleRunsAtLaunchAndOnIntervalsOnlyInItsMode()
    {
        BackupConfig Config(string mode, int minutes = 15) => new() { ScheduleMode = mode, IntervalMinutes = minutes };

        Assert.True(BackupSchedule.ShouldRunAtLaunch(Config("interval"), false));
        Assert.False(BackupSchedule.ShouldRunAtLaunch(Config("startup"), false));
        Assert.True(BackupSchedule.ShouldRunAtLaunch(Config("startup"), true));
        Assert.False(BackupSchedule.ShouldRunAtLaunch(Config("manual"), true));
        // An unknown mode still backs up on an interval.
        Assert.True(BackupSchedule.ShouldRunAtLaunch(Config(" Bogus "), false));

        Assert.True(BackupSchedule.IsIntervalDue(Config("interval"), null, Now));
        Assert.False(BackupSchedule.IsIntervalDue(Config("interval", 60), Now.AddMinutes(-59), Now));
        Assert.True(BackupSchedule.IsIntervalDue(Config("interval", 60), Now.AddMinutes(-60), Now));
        Assert.True(BackupSchedule.IsIntervalDue(Config("interval", 0), Now.AddMinutes(-1), Now));
        Assert.False(BackupSchedule.IsIntervalDue(Config("interval", 99_999), Now.AddDays(-6), Now));
        Assert.False(BackupSchedule.IsIntervalDue(Config("manual"), null, Now));
    }

    [Fact]
    public void EnumerationSkipsExcludedFoldersAtAnyDepthAndTheAppsOwnData()
    {
        var root = Path.Combine(Path.GetTempPath(), "cyrevia-rules", Guid.NewGuid().ToString("N"));
        var dataHome = Path.Combine(root, "home");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
        try
        {
            foreach (var file in new[] { "keep.txt", "sub/keep.txt", "node_modules/x.js", "sub/.GIT/config", "sub/deep/.cache/c",
                         "home/CyreVia/Backup/config.json", "home/CyreVia/Backup2/kept.txt" })
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, file))!);
                File.WriteAllText(Path.Combine(root, file), "x");
            }

            var folder = new BackupFolder { Path = root + Path.DirectorySeparatorChar };
            var found = BackupRules.EnumerateFiles(folder).Select(file => BackupRules.RelativePath(folder, file)).OrderBy(path => path);

            Assert.Equal(["home/CyreVia/Backup2/kept.txt", "keep.txt", "sub/keep.txt"], found);
            Assert.Empty(BackupRules.EnumerateFiles(new BackupFolder { Path = root, Enabled = false }));
            // A drive root is walked from the root itself, not from a bare drive letter or an empty path.
            Assert.NotNull(BackupRules.EnumerateFiles(new BackupFolder { Path = Path.GetPathRoot(root)! }).FirstOrDefault());
            Assert.Throws<InvalidOperationException>(() => BackupRules.RelativePath(new BackupFolder { Path = Path.Combine(root, "sub") }, new FileInfo(Path.Combine(root, "keep.txt"))));
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }

    [Fact]
    public void ProgressGivesPercentSpeedAndACappedEta()
    {
        Assert.Equal(new BackupProgressSnapshot(25, 125, TimeSpan.FromSeconds(6)), BackupProgress.Calculate(250, 1000, TimeSpan.FromSeconds(2)));
        // The first moments give no speed and so no ETA; an empty total is complete.
        Assert.Equal(new BackupProgressSnapshot(50, 0, null), BackupProgress.Calculate(500, 1000, TimeSpan.FromSeconds(0.5)));
        Assert.Equal(100, BackupProgress.Calculate(0, 0, TimeSpan.FromSeconds(5)).Percentage);
        Assert.Equal(100, BackupProgress.Calculate(2000, 1000, TimeSpan.FromSeconds(5)).Percentage);
        Assert.Null(BackupProgress.Calculate(1, 1000, TimeSpan.FromSeconds(10)).Eta);
        Assert.Equal(TimeSpan.FromDays(7), BackupProgress.Calculate(10, long.MaxValue / 2, TimeSpan.FromSeconds(1)).Eta);
    }

    [Fact]
    public void ManifestKeepsSignaturesAcrossLoadsAndTreatsADamagedFileAsEmpty()
    {
        var path = Path.Combine(Path.GetTempPath(), "cyrevia-rules", Guid.NewGuid().ToString("N"), "manifest.json");
        new BackupManifest(path).Record("f|a.txt", "5:1");

        Assert.True(new BackupManifest(path).Matches("f|a.txt", "5:1"));
        Assert.False(new BackupManifest(path).Matches("f|a.txt", "5:2"));

        File.WriteAllText(path, "{not json");
        Assert.False(new BackupManifest(path).Matches("f|a.txt", "5:1"));
        Directory.Delete(Path.GetDirectoryName(path)!, true);
    }

    [Fact]
    public void LabelsAndKeysAreSafeForTheServerPath()
    {
        Assert.Equal("Fotos 2024", BackupRules.SafeLabel(" ..Fo:to*s 2024?_ "));
        Assert.Equal("Pasta", BackupRules.SafeLabel("<>|"));
        Assert.Equal("id|a/b.txt", BackupRules.ManifestKey(new BackupFolder { Id = "id" }, @"a\b.txt"));
    }
}
