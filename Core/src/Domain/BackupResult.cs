namespace Core.Domain;

/// <summary>
/// BackupFilePath is null and FailureReason set when the backup failed.
/// </summary>
public sealed record BackupResult(
    TaskResult Result,
    string? BackupFilePath,
    long FileSize,
    long ElapsedMs,
    string? FailureReason);
