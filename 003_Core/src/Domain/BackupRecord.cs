namespace Core.Domain;

public enum TaskResult { Success, Failure }

/// <summary>
/// LastBackupAt is nullable so a failed job can be recorded without a completion time.
/// </summary>
public sealed record BackupRecord(
    string JobName,
    DateTime? LastBackupAt,
    TaskResult Result,
    string? ArchivePath,
    string? ErrorMessage);
