namespace Core.Domain;

public enum SyncStatus { Pending, Synced, Failed }

/// <summary>
/// Sha256 is nullable, so a file can be recorded by size and timestamp alone.
/// </summary>
public sealed record FileMeta(
    string RelativePath,
    long Size,
    DateTime LastWriteTimeUtc,
    string? Sha256);

public sealed record FileIndexSnapshot(
    IReadOnlyList<FileMeta> Entries,
    DateTime CapturedAtUtc);

/// <summary>
/// Added and Modified carry full metadata, while Deleted holds only relative paths since the files
/// are gone.
/// </summary>
public sealed record ChangeSet(
    IReadOnlyList<FileMeta> Added,
    IReadOnlyList<FileMeta> Modified,
    IReadOnlyList<string> Deleted);

public sealed record SyncOutcome(
    string SourcePath,
    string? TargetPath,
    bool Success,
    long BytesTransferred,
    TimeSpan Duration,
    string? ErrorMessage);
