/*
 * Sync status values, plus records for a timestamped file index snapshot and a change set whose
 * Deleted list holds strings rather than FileMeta entries.
 */
namespace Core.Domain;

public enum SyncStatus { Pending, Synced, Failed }

public sealed record FileIndexSnapshot(
    IReadOnlyList<FileMeta> Entries,
    DateTime CapturedAtUtc);

public sealed record ChangeSet(
    IReadOnlyList<FileMeta> Added,
    IReadOnlyList<FileMeta> Modified,
    IReadOnlyList<string> Deleted);
