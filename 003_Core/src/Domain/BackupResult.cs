namespace Core.Domain;

/// <summary>
/// ExitCode is nullable for failures that occur before any process reports a code.
/// </summary>
public sealed record BackupResult(
    bool Success,
    string? ArchivePath,
    string? ErrorMessage,
    int? ExitCode);
