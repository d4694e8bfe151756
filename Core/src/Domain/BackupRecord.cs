namespace Core.Domain;

public enum TaskResult { Success, Failure }

/// <summary>
/// One BACKUP_RECORD row; a failed job is recorded with FileSize 0.
/// </summary>
public sealed record BackupRecord(
    string Id,
    string JobName,
    string? FileName,
    long FileSize,
    long ElapsedMs,
    TaskResult Result,
    DateTime CreatedAt);
