/*
 * Maps a stored schedule mode and interval onto two decisions: whether to run when the app starts
 * and whether an interval run is due.
 */
namespace CyreVia.Backup.Core;

/// <summary>Pure scheduling rules for automatic backup runs.</summary>
public static class BackupSchedule
{
    public const string Manual = "manual";
    public const string Startup = "startup";
    public const string Interval = "interval";
    public const int DefaultIntervalMinutes = 15;
    public const int MaximumIntervalMinutes = 7 * 24 * 60;

    /// <summary>
    /// Null, blank or unknown modes fall back to Interval, so " Manual " becomes manual but
    /// "hourly" becomes interval.
    /// </summary>
    public static string NormalizeMode(string? mode) => mode?.Trim().ToLowerInvariant() switch
    {
        Manual => Manual,
        Startup => Startup,
        _ => Interval
    };

    /// <summary>
    /// Zero or negative values become 1, and anything above 10080 (one week) becomes 10080.
    /// </summary>
    public static int NormalizeIntervalMinutes(int minutes) => Math.Clamp(minutes, 1, MaximumIntervalMinutes);

    /// <summary>Startup mode only runs when the application was launched with Windows.</summary>
    public static bool ShouldRunAtLaunch(BackupConfig config, bool launchedWithWindows)
    {
        var mode = NormalizeMode(config.ScheduleMode);
        return mode == Interval || (mode == Startup && launchedWithWindows);
    }

    public static bool IsIntervalDue(BackupConfig config, DateTimeOffset? lastAttemptUtc, DateTimeOffset nowUtc)
    {
        if (NormalizeMode(config.ScheduleMode) != Interval)
        {
            return false;
        }

        // With no recorded attempt, a run is due at once.
        return !lastAttemptUtc.HasValue
            || nowUtc - lastAttemptUtc.Value >= TimeSpan.FromMinutes(NormalizeIntervalMinutes(config.IntervalMinutes));
    }
}
