namespace Core.Domain;

/// <summary>
/// RetryCount and LastError describe the latest attempt; LastSuccessUtc stays null until the file
/// first syncs.
/// </summary>
public sealed record FileSyncState(
    string RelativePath,
    SyncStatus Status,
    DateTime? LastAttemptUtc,
    DateTime? LastSuccessUtc,
    string? Sha256,
    int RetryCount,
    string? LastError);
