/*
 * Integration tests for behaviour that touches Windows: the startup Run value in the current
 * user's registry, shutdown scheduling through an executable found on PATH, and two MainForm
 * interactions driven through its controls. The first two tests change process-wide state (the
 * HKCU Run key, the PATH and TMPDIR variables) and put it back in finally blocks. The form tests
 * locate controls with the recursive Descendants walk and read results back from the store.
 */
using System.Windows.Forms;
using CyreVia.Backup.Core;
using Microsoft.Win32;

namespace CyreVia.Backup.Tests;

public class WindowsIntegrationTests
{
    [Fact]
    public void StartupWritesAndDeletesTheRunValue()
    {
        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        // Reopens the key on every call so each assertion sees the current value; yields null when
        // either the key or the value is missing.
        object? RunValue()
        {
            using var run = Registry.CurrentUser.OpenSubKey(RunKey);
            return run?.GetValue("CyreVia Backup");
        }

        // Keeps any existing entry so the finally block can put it back.
        var before = RunValue();
        try
        {
            StartupManager.SetEnabled(true);
            Assert.Equal($"\"{Application.ExecutablePath}\" --startup", RunValue());

            StartupManager.SetEnabled(false);
            Assert.Null(RunValue());
            // Disabling a second time, when the value is already gone, must not throw.
            StartupManager.SetEnabled(false);
        }
        finally
        {
            // CreateSubKey opens the key for writing, creating it if absent; restore happens only
            // when a value existed before.
            using var run = Registry.CurrentUser.CreateSubKey(RunKey);
            if (before is not null) run.SetValue("CyreVia Backup", before);
        }
    }

    [Fact]
    public void ShutdownIsScheduledAndCancelledAndACancelWithNoneFails()
    {
        // stubs/bin holds the shutdown.exe stand-in; it keeps its pending shutdown under TMPDIR.
        var stubs = Path.Combine(FindRepository(), "stubs", "bin");
        // A fresh GUID folder ("N" format, 32 hex digits) keeps this run's pending shutdown apart
        // from other runs.
        var temp = Path.Combine(Path.GetTempPath(), "cyrevia-shutdown", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temp);
        var path = Environment.GetEnvironmentVariable("PATH");
        var tmpdir = Environment.GetEnvironmentVariable("TMPDIR");
        // Prepending makes the stubs folder win over any shutdown.exe later on PATH.
        Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + path);
        Environment.SetEnvironmentVariable("TMPDIR", temp);
        try
        {
            ShutdownManager.Schedule();
            ShutdownManager.Cancel();
            // With nothing pending, the second Cancel must fail; StartsWith lets the message carry
            // extra detail after the exit code.
            var error = Assert.Throws<InvalidOperationException>(ShutdownManager.Cancel);
            Assert.StartsWith("O Windows não cancelou o desligamento (código 1).", error.Message);
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
            Environment.SetEnvironmentVariable("TMPDIR", tmpdir);
            Directory.Delete(temp, true);
        }
    }

    [Fact]
    public void AssociatingFromTheWindowStoresTheTokenAndStartsTheFirstBackup()
    {
        using var app = new TestApp(associated: false);
        var folder = app.AddFolder("Docs", ("a.txt", 5));
        using var form = new MainForm(app.Store, app.Api, app.Engine, app.Diagnostics, false);
        form.Show();
        // Finds the single Label with this text that is not inside a TextBox, then the single
        // TextBox sharing its parent; Single throws on zero or several matches.
        TextBox Field(string label) => Descendants(form).OfType<Label>().Single(text => text.Text == label && text.Parent is not TextBox)
            .Parent.Controls.OfType<TextBox>().Single();
        Field("Utilizador CyreVia").Text = "ana";
        Field("Password").Text = "segredo";
        Field("Nome do computador").Text = "Portátil";
        Descendants(form).OfType<Button>().Single(button => button.Text == "Associar e começar o backup").PerformClick();

        // Pumps the message loop for up to 20 seconds so the UI-thread work of the backup can run
        // until the file reaches the server.
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (!app.Server.Files.ContainsKey("Docs/a.txt") && DateTime.UtcNow < deadline)
            Application.DoEvents();

        var config = app.Store.Read();
        // The token is stored protected, so it is unprotected before comparing.
        Assert.Equal(("ana", "Portátil", "token-ana"), (config.Username, config.DeviceName, app.Store.UnprotectToken(config.ProtectedToken)));
        Assert.Equal([folder.Path], config.Folders.Select(saved => saved.Path));
        Assert.Equal("", Field("Password").Text);
        Assert.True(app.Server.Files.ContainsKey("Docs/a.txt"));
        // Turns startup off so the test leaves no Run value behind.
        StartupManager.SetEnabled(false);
    }

    [Fact]
    public void TheCustomIntervalChosenFromAPresetStaysSelectedAndSavesItsMinutes()
    {
        using var app = new TestApp();
        // Seeded before the form is built, so the form opens showing this 15-minute choice.
        app.Store.Update(config => (config.ScheduleMode, config.IntervalMinutes) = (BackupSchedule.Interval, 15));
        using var form = new MainForm(app.Store, app.Api, app.Engine, app.Diagnostics, false);
        form.Show();
        var schedule = Descendants(form).OfType<ComboBox>().Single();
        Assert.Equal("De 15 em 15 minutos", schedule.Text);

        // The last item is the custom-interval entry.
        schedule.SelectedIndex = schedule.Items.Count - 1;
        Assert.Equal("Intervalo personalizado…", schedule.Text);
        // No save is clicked: changing the value alone must reach the store.
        Descendants(form).OfType<NumericUpDown>().Single().Value = 45;

        var config = app.Store.Read();
        Assert.Equal((BackupSchedule.Interval, 45), (config.ScheduleMode, config.IntervalMinutes));
        Assert.Equal("Intervalo personalizado…", schedule.Text);
    }

    /// <summary>
    /// Depth-first: each child comes before its own descendants.
    /// </summary>
    private static IEnumerable<Control> Descendants(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(Descendants(child)));

    private static string FindRepository()
    {
        var directory = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        while (!Directory.Exists(Path.Combine(directory.FullName, "stubs", "bin")))
            directory = directory.Parent!;
        return directory.FullName;
    }
}
