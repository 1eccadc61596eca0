/*
 * Walks an enabled backup folder and yields the files to back up. It leaves out well-known cache,
 * VCS and system directories, AppData when the walk starts at the user profile, and the
 * LocalApplicationData\CyreVia\Backup tree. It also leaves out files flagged temporary or offline,
 * and directories flagged system or reparse point. Anything that cannot be read is skipped rather
 * than failing the walk. The other helpers turn a file into the strings callers store: a relative
 * path, a signature, a manifest key, a stable upload id and a cleaned label.
 */
using System.Security.Cryptography;
using System.Text;

namespace CyreVia.Backup.Core;

public static class BackupRules
{
    /// <summary>
    /// Matched case-insensitively against the last segment of each subdirectory at every depth, so
    /// nested node_modules folders are skipped too.
    /// </summary>
    private static readonly HashSet<string> ExcludedDirectoryNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "$RECYCLE.BIN", "System Volume Information", "node_modules", ".git", ".cache"
    };

    public static IEnumerable<FileInfo> EnumerateFiles(BackupFolder folder, CancellationToken cancellationToken = default)
    {
        if (!folder.Enabled || !Directory.Exists(folder.Path))
        {
            yield break;
        }

        // Trailing separators are trimmed so the equality and prefix checks against the profile
        // and app-data paths line up. A drive root keeps its separator: a bare drive letter names
        // the drive's current directory.
        var fullPath = Path.GetFullPath(folder.Path);
        var root = fullPath == Path.GetPathRoot(fullPath) ? fullPath : fullPath.TrimEnd(Path.DirectorySeparatorChar);
        var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile).TrimEnd(Path.DirectorySeparatorChar);
        var appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CyreVia", "Backup")
            .TrimEnd(Path.DirectorySeparatorChar);
        var rootIsUserProfile = root.Equals(userProfile, StringComparison.OrdinalIgnoreCase);
        // An explicit stack walks depth-first without recursion. A directory's files are yielded
        // before any of its pushed subdirectories are popped.
        var pending = new Stack<string>();
        pending.Push(root);
        while (pending.Count > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var current = pending.Pop();
            string[] directories;
            string[] files;
            try
            {
                // If either listing throws, both the directory's files and its subdirectories are
                // dropped and the walk moves on.
                directories = Directory.GetDirectories(current);
                files = Directory.GetFiles(current);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { continue; }

            foreach (var directory in directories)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (ShouldSkipDirectory(directory, rootIsUserProfile, userProfile, appData))
                {
                    continue;
                }

                pending.Push(directory);
            }

            foreach (var file in files)
            {
                cancellationToken.ThrowIfCancellationRequested();
                FileInfo info;
                try
                {
                    info = new FileInfo(file);
                    // Exclude temporary and offline files so online-only files are never hydrated unexpectedly.
                    if (!info.Exists || (info.Attributes & (FileAttributes.Temporary | FileAttributes.Offline)) != 0)
                    {
                        continue;
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { continue; }

                yield return info;
            }
        }
    }

    private static bool ShouldSkipDirectory(string path, bool rootIsUserProfile, string userProfile, string appData)
    {
        // Trimming first keeps a trailing separator from making GetFileName return an empty name.
        if (ExcludedDirectoryNames.Contains(Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar))))
        {
            return true;
        }

        // The separator appended to appData keeps a sibling folder such as Backup2, next to
        // Backup, from matching the prefix.
        if ((rootIsUserProfile
                && path.Equals(Path.Combine(userProfile, "AppData"), StringComparison.OrdinalIgnoreCase))
            || (!string.IsNullOrWhiteSpace(appData)
                && (path.Equals(appData, StringComparison.OrdinalIgnoreCase)
                    || path.StartsWith(appData + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))))
        {
            return true;
        }

        try
        {
            // Reparse points are skipped, so junctions and symbolic links are not followed. A
            // directory whose attributes cannot be read is skipped as well.
            return (File.GetAttributes(path)
                & (FileAttributes.System | FileAttributes.Temporary | FileAttributes.ReparsePoint | FileAttributes.Offline)) != 0;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return true;
        }
    }

    public static string RelativePath(BackupFolder folder, FileInfo file)
    {
        var relative = Path.GetRelativePath(folder.Path, file.FullName).Replace('\\', '/');
        // For example, a file at C:\Data\x.txt against folder C:\Docs gives ../Data/x.txt and is
        // rejected.
        if (relative == ".." || relative.StartsWith("../", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("O ficheiro está fora da pasta configurada.");
        }

        return relative;
    }

    /// <summary>
    /// Length and UTC last-write ticks joined by a colon; a change to either yields a different
    /// string.
    /// </summary>
    public static string Signature(FileInfo file) => $"{file.Length}:{file.LastWriteTimeUtc.Ticks}";
    public static string ManifestKey(BackupFolder folder, string relativePath) => folder.Id + "|" + relativePath.Replace('\\', '/');
    public static string StableUploadId(BackupFolder folder, string relativePath, FileInfo file)
    {
        // The same folder, path, size and time always give the same id, while a changed file gets
        // a new one. The 64 hex digits of the SHA-256 hash are cut to 40.
        var seed = $"{folder.Id}|{relativePath}|{file.Length}|{file.LastWriteTimeUtc.Ticks}";
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(seed));
        return "backup-" + Convert.ToHexString(hash).ToLowerInvariant()[..40];
    }

    public static string SafeLabel(string value)
    {
        var invalid = "\\/:*?\"<>|".ToHashSet();
        // For example, " ..My:Docs?.. " loses the : and ?, then its edge spaces and dots, leaving
        // MyDocs.
        var cleaned = new string(value.Where(ch => !invalid.Contains(ch) && !char.IsControl(ch)).ToArray()).Trim(' ', '.', '-', '_');
        // An empty result falls back to Pasta; a longer one keeps its first 80 characters.
        return string.IsNullOrWhiteSpace(cleaned) ? "Pasta" : cleaned[..Math.Min(80, cleaned.Length)];
    }
}
