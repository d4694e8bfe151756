namespace Core.Domain;

/// <summary>
/// Status and FailureReason describe the latest attempt; Size and LastWriteUtc are the source
/// file's values when it was recorded, which the engine compares to skip unchanged files.
/// </summary>
public sealed record FileSyncState(
    string RelativePath,
    long Size,
    DateTime LastWriteUtc,
    SyncStatus Status,
    DateTime? LastAttemptAt,
    string? FailureReason);
