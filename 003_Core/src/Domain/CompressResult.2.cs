namespace Core.Domain;

/// <summary>
/// ArchivePath may be null when Success is false.
/// </summary>
public sealed record CompressResult(
    bool Success,
    string? ArchivePath,
    long ArchiveBytes,
    TimeSpan Duration,
    string? ErrorMessage);
