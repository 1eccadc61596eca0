namespace CyreVia.Backup.Core;

/// <summary>Point-in-time transfer metrics displayed alongside file-count progress.</summary>
public sealed record BackupProgressSnapshot(int Percentage, double BytesPerSecond, TimeSpan? Eta);

/// <summary>Shared transfer metrics for backup progress displays.</summary>
public static class BackupProgress
{
    public static BackupProgressSnapshot Calculate(long transferred, long total, TimeSpan elapsed)
    {
        var safeTotal = Math.Max(0, total);
        var safeTransferred = Math.Clamp(transferred, 0, safeTotal);
        // An empty total reports 100%. For example, 250 of 1000 bytes gives 25.
        var percentage = safeTotal == 0 ? 100 : (int)(safeTransferred * 100 / safeTotal);
        var seconds = elapsed.TotalSeconds;
        // Suppress the first moments of a transfer, where filesystem caching and TCP slow-start distort ETA.
        var speed = seconds >= 0.75 ? safeTransferred / seconds : 0d;
        var remaining = Math.Max(0, safeTotal - safeTransferred);
        // A speed of 1 B/s or less gives no ETA, and the ETA is capped at 7 days. For example, 500
        // bytes left at 100 B/s gives 5 s.
        var eta = speed <= 1d ? (TimeSpan?)null
            : TimeSpan.FromSeconds(Math.Min(remaining / speed, TimeSpan.FromDays(7).TotalSeconds));
        return new(percentage, speed, eta);
    }
}
