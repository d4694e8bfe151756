namespace Core.Domain;

/// <summary>
/// 本地压缩阶段的结果。</summary>
public sealed record CompressResult(
    TaskResult Result,
    string? ArchivePath,
    long ArchiveSize,
    string? FailureReason);
