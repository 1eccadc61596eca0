/*
 * Defines lowercase string constants naming seven backup phases, from idle through completed or
 * failed.
 */
namespace CyreVia.Backup.Core;

public static class BackupPhases
{
    public const string Idle="idle"; public const string Preparing="preparing"; public const string Scanning="scanning"; public const string Uploading="uploading"; public const string Paused="paused"; public const string Completed="completed"; public const string Failed="failed";
}
